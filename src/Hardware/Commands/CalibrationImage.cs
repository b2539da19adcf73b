/*
 * Turns a camera's raw byte buffer into a calibration image: a header of fixed little-endian
 * fields at the front and the pixel bytes after it. The constructor reads every header value once,
 * and most properties just return what it stored. Origin and ShutterWidth are computed again on
 * each read from the stored values. LogInfo puts the header values and the two computed ones on
 * one semicolon-separated line for the log.
 */
using ToolControlDevice.Hardware.CameraBoard;

namespace ToolControlDevice.Hardware.Commands
{
  using System;
  using System.Drawing;
  using System.Text;
  using Common;

  public class CalibrationImage
  {
    public int CameraId { get; }

    public byte[] ImageData_Raw { get; }

    public byte HeaderType { get; }

    public byte HeaderSize { get; }

    /// <summary>
    /// Column start of this image
    /// </summary>
    public int ColumnStart { get; }

    /// <summary>
    /// Row start of this image
    /// </summary>
    public int RowStart { get; }

    /// <summary>
    /// Origin of this image
    /// </summary>
    public Point Origin => new Point(ColumnStart, -RowStart - Resolution.Height);

    /// <summary>
    /// Resolution of this image
    /// </summary>
    public Size Resolution { get; }

    public byte NumFrames { get; }

    public int OffsetY { get; }

    public int Exposure { get; }

    public int FrameTime { get; }

    public int Frequency { get; }

    public byte RedGainAnalog { get; }

    public byte RedGainDigital { get; }

    public byte GreenGainAnalog { get; }

    public byte GreenGainDigital { get; }

    public byte BlueGainAnalog { get; }

    public byte BlueGainDigital { get; }

    /// <summary>
    /// Integer arithmetic, so both divisions round down. Example: width 640 gives (641 / 2) + 450 =
    /// 770, which is above the 486 floor, so the divisor is 1540; exposure 10000 gives 10426 / 1540
    /// = 6. Widths below 71 all use the floor of 486, giving a divisor of 972.
    /// </summary>
    public int ShutterWidth => (Exposure + 426)
        / (2 * Math.Max((Resolution.Width + 1) / 2 + 450, 486));

    /// <summary>
    /// data must hold at least 31 bytes, or the header reads throw IndexOutOfRangeException. It
    /// must also be at least HeaderSize long, because a negative pixel length makes the array
    /// allocation throw.
    /// </summary>
    public CalibrationImage(byte[] data, int cameraId)
    {
      CameraId = cameraId;
      HeaderType = data[0];
      HeaderSize = data[1];
      // Each 16-bit field is stored low byte first. Example: data[2] = 0x80 and data[3] = 0x02
      // give a width of 0x0280, which is 640.
      Resolution = new Size(data[3] << 8 | data[2], data[5] << 8 | data[4]);

      ColumnStart = data[7] << 8 | data[6];
      RowStart = data[9] << 8 | data[8];
      NumFrames = data[10];
      OffsetY = data[12] << 8 | data[11];
      // These 32-bit fields are also low byte first. If the top bit of the last byte is set, the
      // shift makes the result negative.
      Exposure = data[16] << 24 | data[15] << 16 | data[14] << 8 | data[13];
      FrameTime = data[20] << 24 | data[19] << 16 | data[18] << 8 | data[17];
      Frequency = data[24] << 24 | data[23] << 16 | data[22] << 8 | data[21];
      RedGainAnalog = data[25];
      RedGainDigital = data[26];
      GreenGainAnalog = data[27];
      GreenGainDigital = data[28];
      BlueGainAnalog = data[29];
      BlueGainDigital = data[30];

      // The pixel data starts at the HeaderSize offset read from byte 1, not at a fixed offset
      // after the 31 parsed bytes. Everything from that offset to the end of the buffer is copied.
      ImageData_Raw = new byte[data.Length - HeaderSize];
      Array.Copy(data, HeaderSize, ImageData_Raw, 0, ImageData_Raw.Length);
    }

    public string LogInfo()
    {
      var sb = new StringBuilder();
      sb.Append($"{nameof(CameraId)}: {CameraId}; ");
      sb.Append($"{nameof(HeaderType)}: {HeaderType}; ");
      sb.Append($"{nameof(HeaderSize)}: {HeaderSize}; ");
      sb.Append($"{nameof(Resolution)}: {Resolution}; ");
      sb.Append($"{nameof(Origin)}: {Origin}; ");
      sb.Append($"{nameof(NumFrames)}: {NumFrames}; ");
      sb.Append($"{nameof(OffsetY)}: {OffsetY}; ");
      sb.Append($"{nameof(Exposure)}: {Exposure}; ");
      sb.Append($"{nameof(FrameTime)}: {FrameTime}; ");
      sb.Append($"{nameof(Frequency)}: {Frequency}; ");
      sb.Append($"{nameof(RedGainAnalog)}: {RedGainAnalog}; ");
      sb.Append($"{nameof(RedGainDigital)}: {RedGainDigital}; ");
      sb.Append($"{nameof(GreenGainAnalog)}: {GreenGainAnalog}; ");
      sb.Append($"{nameof(GreenGainDigital)}: {GreenGainDigital}; ");
      sb.Append($"{nameof(BlueGainAnalog)}: {BlueGainAnalog}; ");
      sb.Append($"{nameof(BlueGainDigital)}: {BlueGainDigital}; ");
      sb.Append($"{nameof(ShutterWidth)}: {ShutterWidth}; ");

      return sb.ToString();
    }
  }
}
