/*
 * Holds one RFID antenna port's transmit power and receive sensitivity, both in dBm, as bindable
 * values. The port number is fixed at construction, while the two levels raise change
 * notifications when edited.
 */
using Common;

namespace ToolControlDevice.Hardware.Portal.Diagnostics
{
    public class RfidAntennaConfigSettingsDisplay : NotifyPropertyChangedBase
    {
        private double mTxPowerDbm;
        /// <summary>
        /// Backs RxSensitivityDbm despite the shorter field name.
        /// </summary>
        private double mRxSensitivity;

        public RfidAntennaConfigSettingsDisplay(int portNumber, double txPowerDbm, double rxSensitivityDbm)
        {
            PortNumber = portNumber;
            TxPowerDbm = txPowerDbm;
            RxSensitivityDbm = rxSensitivityDbm;
        }

        public int PortNumber { get; }

        public double TxPowerDbm
        {
            get { return mTxPowerDbm; }
            set
            {
                mTxPowerDbm = value;
                OnPropertyChanged(nameof(TxPowerDbm));
            }
        }

        public double RxSensitivityDbm
        {
            get { return mRxSensitivity; }
            set
            {
                mRxSensitivity = value;
                OnPropertyChanged(nameof(RxSensitivityDbm));
            }
        }

    }
}
