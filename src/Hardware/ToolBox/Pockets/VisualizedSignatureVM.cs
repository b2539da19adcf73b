/*
 * Shows one tool pocket's stored colour signatures beside the latest detected one, as scaled bar
 * graphics and as a text dump. The constructor reads the pocket and its serialized signature from
 * the database and precomputes each region's drawing width per camera. It then builds the four
 * stored displays (absent and three present). Each matching tool-detection event, either the
 * drawer's cached last result or one raised later, appends a current signature to every region and
 * rebuilds the current display and the raw text. The subscription is removed in OnFinished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Common;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox.Pockets;

internal class VisualizedSignatureVM : AbstractStandardDeviceOverlayVM
{
    /// <summary>
    /// Size of the drawing area that region heights and widths are scaled into; widths and heights
    /// are computed separately.
    /// </summary>
    private const int GRAPHIC_WIDTH = 700;
    private const int GRAPHIC_HEIGHT = 250;

    private WcfPocket mPocket;
    private PocketSignature mPocketSignature;
    private string mRawData;
    private List<SignatureDisplay> mCurrentSig;
    /// <summary>
    /// One entry per camera, ordered by camera number; each holds that camera's regions ordered by
    /// CameraRegionID, paired with their precomputed drawing width.
    /// </summary>
    private readonly List<(int CameraNumber, List<(RegionSignature, int)> RegionWidths)> mPocketSignatureData;

    public VisualizedSignatureVM(string title, IDeviceInfo info, int pocketId) :
        base($"{title} ({pocketId})", info)
    {
        WcfPocketSignature sigData = null;
        // The pocket and its signature row are both read through this single open connection.
        using (var conn = DalFactory.GetDbConnection(info.DbConnectionString))
        {
            conn.Open();
            mPocket = new WcfPocketGetter(conn).GetByPrimaryKey(pocketId);
            PocketInfo = mPocket?.LogInfo()?.Replace(";", Environment.NewLine) ?? "not found";
            sigData = new PocketSignaturesDb(conn, info.Device.InventoryLocationId).GetByPocketId(pocketId);
        }

        if (sigData is null)
        {
            Log.Write(Log.Type.Warning, "Failed to load pocket");
        }
        else
        {
            try
            {
                mPocketSignature = SignatureSerializer.DeserializeFromString(sigData.Signature, sigData.PocketID);
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.Warning, $"Failed to deserialize signature: {e}");
            }
        }

        // Covers both a missing row and a failed deserialization; the early return leaves all
        // signature displays and the region data unset.
        if (mPocketSignature is null)
        {
            RawData = GUIStrings.Error;
            return;
        }

        var regionsByCamera = mPocketSignature.Regions.GroupBy(r => r.CameraNumber);
        var maxRegionsCameraCount = regionsByCamera.Select(rbc => rbc.Count()).Max();
        // Every region row gets the same height, sized for the camera with the most regions:
        // cameras with 3 and 5 regions give 250 / 5 = 50.
        RegionHeight = GRAPHIC_HEIGHT / maxRegionsCameraCount;

        // Sums the largest region of each camera, so the cameras' widest regions placed side by
        // side fill the width. With camera maxima 400 and 300 the total is 700, and a 400-pixel
        // region gets 700 * 400 / 700 = 400; integer division truncates.
        var maxRegionPixelsByCameraTotal = regionsByCamera.Sum(rbc => rbc.Select(rs => rs.NumPixels).Max());
        int regionWidth(RegionSignature rs) => GRAPHIC_WIDTH * rs.NumPixels / maxRegionPixelsByCameraTotal;
        (RegionSignature, int) withWidth(RegionSignature rs) => (rs, regionWidth(rs));

        mPocketSignatureData = mPocketSignature.Regions.Select(withWidth)
            .GroupBy(rw => rw.Item1.CameraNumber).OrderBy(gbc => gbc.Key)
            .Select(gbc => (gbc.Key, gbc.OrderBy(rw => rw.Item1.CameraRegionID).ToList()))
            .ToList();

        // Each stored display picks its signature by the enum value used as an index into
        // StoredSignatures.
        AbsentSig = ConvertPocketSignatureToSignatureDisplay(SignatureIndexes.Absent);
        PresentSig1 = ConvertPocketSignatureToSignatureDisplay(SignatureIndexes.Present1);
        PresentSig2 = ConvertPocketSignatureToSignatureDisplay(SignatureIndexes.Present2);
        PresentSig3 = ConvertPocketSignatureToSignatureDisplay(SignatureIndexes.Present3);
        // LastToolDetectionData is indexed by drawer minus one, so drawer 1 reads entry 0.
        var detectionData = (info.HardwareLayer.HardwareInterface as ToolboxHardware)?.LastToolDetectionData[mPocket.Drawer - 1];
        if (detectionData is not null)
        {
            OnToolDetectionDataAvailableEvent(detectionData);
        }
        else
        {
            RawData = LogPocketSignature(mPocketSignature, null);
        }

        info.EventManager.GetEvent<Events.ToolDetectionDataAvailableEvent>().Subscribe(OnToolDetectionDataAvailableEvent, true);
    }

    protected override void OnFinished()
    {
        // Undoes the subscription made at the end of the constructor.
        Info.EventManager.GetEvent<Events.ToolDetectionDataAvailableEvent>().Unsubscribe(OnToolDetectionDataAvailableEvent);
        base.OnFinished();
    }

    public string Footer => Info.IdAndTimeStamp();
    public string PocketInfo { get; }

    public string RawData
    {
        get => mRawData;
        private set
        {
            mRawData = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// For each region this yields an empty entry, a region header, the current colours and then
    /// every stored signature. Index 0 is labelled Absent and every later index is labelled
    /// Present, including a current signature appended at index 4.
    /// </summary>
    private string LogPocketSignature(PocketSignature pocketSignature, ToolDetectionSummaryData currentDetectionData)
    {
        return "Sig Format(P,H,S,I):\n" + string.Join(Environment.NewLine, pocketSignature.Regions.SelectMany(regionSignature =>
        {
            var rng = new List<string>
            {
                null,
                $"{nameof(regionSignature.CameraRegionID)}: {regionSignature.CameraRegionID}; " +
                $"{nameof(regionSignature.CameraNumber)}: {regionSignature.CameraNumber}; " +
                $"{nameof(regionSignature.NumPixels)}: {regionSignature.NumPixels}; "
            };
            // With no detection data, or no signature for this region, FormatColors receives null
            // and prints only the "Current" label.
            rng.Add(FormatColors(currentDetectionData?.Signatures.FirstOrDefault(sig => sig.CameraRegionID == regionSignature.CameraRegionID)?.Colors, "Current"));
            return rng.Concat(Enumerable.Range(0, regionSignature.StoredSignatures.Count).Select(idx =>
                FormatColors(regionSignature.StoredSignatures[idx].Colors, idx == 0 ? "Absent" : "Present")));
        }));
    }

    public int RegionHeight { get; }

    public List<SignatureDisplay> AbsentSig { get; private set; }
    public List<SignatureDisplay> PresentSig1 { get; private set; }
    public List<SignatureDisplay> PresentSig2 { get; private set; }
    public List<SignatureDisplay> PresentSig3 { get; private set; }

    public List<SignatureDisplay> CurrentSig
    {
        get => mCurrentSig;
        private set
        {
            mCurrentSig = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The order matters: each value is the position in a region's StoredSignatures list, and
    /// Current (4) exists only after the detection handler has appended it.
    /// </summary>
    private enum SignatureIndexes
    {
        Absent, Present1, Present2, Present3,
        Current
    }

    public class SignatureDisplay
    {
        public SignatureDisplay(int camNum, List<RegionDisplay> regions)
        {
            CamNum = camNum;
            Regions = regions;
        }
        
        public List<RegionDisplay> Regions { get; }

        public int CamNum { get; }

        public class RegionDisplay
        {
            public RegionDisplay(RegionSignature region, List<ColorDisplay> colors)
            {
                Region = region;
                Colors = colors;
            }

            public RegionSignature Region { get; }
            public List<ColorDisplay> Colors { get; }

            public class ColorDisplay
            {
                public ColorDisplay(ColorData colorData, int width)
                {
                    Color = colorData.ToBrush();
                    // Percent is scaled against 255, so a 350-wide region with Percent 128 gets
                    // round(350 * 128 / 255.0) = 176.
                    Size = (int)Math.Round(width * colorData.Percent / 255.0);
                    RawData = colorData.LogInfo();
                }

                public Brush Color { get; set; }
                public int Size { get; set; }
                public string RawData { get; }
            }
        }
    }

    /// <summary>
    /// Any exception, such as a region with no stored signature at the requested index, is logged
    /// and yields null instead of a display list.
    /// </summary>
    private List<SignatureDisplay> ConvertPocketSignatureToSignatureDisplay(SignatureIndexes sigIndex)
    {
        try
        {
            List<SignatureDisplay.RegionDisplay> mapRegions(int cameraNum, List<(RegionSignature, int)> regions)
            {
                SignatureDisplay.RegionDisplay convertRegion(RegionSignature regionSig, int width)
                {
                    var colorDisplays = regionSig.StoredSignatures[(int)sigIndex].Colors.Select(c =>
                        new SignatureDisplay.RegionDisplay.ColorDisplay(c, width)).ToList();
                    return new SignatureDisplay.RegionDisplay(regionSig, colorDisplays);
                }

                return regions.Select(r => convertRegion(r.Item1, r.Item2)).ToList();
            }

            var result = mPocketSignatureData.Select(d =>
                new SignatureDisplay(d.CameraNumber, mapRegions(d.CameraNumber, d.RegionWidths))).ToList();
            return result;
        }
        catch (Exception ex)
        {
            Log.Write(Log.Type.Warning, $"Failed for sig index {sigIndex}: {ex}");
            return null;
        }
    }

    private void OnToolDetectionDataAvailableEvent(ToolDetectionSummaryData data)
    {
        ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.OnToolDetectionDataAvailableEvent, Info, () =>
        {
            // Events for other drawers are ignored.
            if (mPocket?.Drawer == data.Drawer)
            {
                mPocketSignatureData.ForEach(cam =>
                {
                    cam.RegionWidths.ForEach(reg =>
                    {
                        // Index 4 holds the previous current signature; removing it first keeps
                        // exactly one current entry after the append below.
                        if (reg.Item1.StoredSignatures.Count > 4)
                        {
                            reg.Item1.StoredSignatures.RemoveAt(4);
                        }

                        var signatureData = data.Signatures.FirstOrDefault(sig => sig.CameraRegionID == reg.Item1.CameraRegionID);
                        // A partial or missing detection still appends an empty colour list, so
                        // index 4 exists for every region and the Current display can be built.
                        if (signatureData is not null && !signatureData.Partial)
                        {
                            reg.Item1.StoredSignatures.Add(new ColorSignature() { Colors = signatureData.Colors });
                        }
                        else
                        {
                            if (signatureData is null)
                            {
                                Log.Write(Log.Type.Error,
                                    $"Could not find matching region in data: CameraRegionID={reg.Item1.CameraRegionID}");
                            }

                            reg.Item1.StoredSignatures.Add(new ColorSignature() { Colors = new List<ColorData>(0) });
                        }
                    });
                });

                // These run only after every region has its new entry; Footer is re-raised so its
                // timestamp refreshes.
                CurrentSig = ConvertPocketSignatureToSignatureDisplay(SignatureIndexes.Current);
                OnPropertyChanged(nameof(Footer));
                RawData = LogPocketSignature(mPocketSignature, data);
            }
        });
    }

    internal static string FormatColors(List<ColorData> colors, string prefix)
    {
        var s = string.Join("; ", colors?.Select(c =>
                $"{c.Percent},{c.Hue},{c.Saturation},{c.Intensity}") ??
            new List<string>(0));
        return $"{prefix}: {s}";
    }
}
