using System;
using Common;
using ToolControlSystem;
using ToolControlSystem.LocalizedText;

namespace ToolControlGUI.Licensing
{
    /// <summary>
    /// The licence as the About screen shows it: loaded from a licence file and checked for the
    /// kind of program that shows it. A file that fails the check shows as not valid, with why.
    /// </summary>
    public class LicenseInfoVM : NotifyPropertyChangedBase
    {
        private readonly GuiTypes? mGuiType;
        private LicenseInfo mLicense;
        private string mStatus = GUIStrings.NotAvailable;

        //---------------------------------------------------------------------------------------------
        /// <param name="guiType">The kind of program the licence must cover; null for the running program's kind, taken from the licence's first product.</param>
        public LicenseInfoVM(GuiTypes? guiType = null)
        {
            mGuiType = guiType;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether a licence was loaded and passed its check.</summary>
        public bool IsValid => mLicense != null;

        /// <summary>Why the licence is not valid, or that it is.</summary>
        public string Status
        {
            get => mStatus;
            private set
            {
                mStatus = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        public string Customer => mLicense?.Customer;

        public string Products => mLicense == null ? null : string.Join(", ", mLicense.Products);

        public string ValidPeriod => mLicense == null
            ? null
            : $"{mLicense.Issued:yyyy-MM-dd} - {(mLicense.Expires.HasValue ? mLicense.Expires.Value.ToString("yyyy-MM-dd") : "")}";

        public bool CustomerApiEnabled => mLicense?.CustomerApiEnabled == true;

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Loads and checks the licence file; a missing or rejected file leaves the licence not
        /// valid with the reason in <see cref="Status"/>.
        /// </summary>
        public void LoadFromFile(string path)
        {
            mLicense = null;
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    Status = GUIStrings.NotAvailable;
                }
                else
                {
                    mLicense = LicenseFile.ReadAndCheck(path, mGuiType ?? ProgramGuiType(path), DateTime.UtcNow);
                    Status = GUIStrings.OK;
                }
            }
            catch (LicenseException ex)
            {
                Log.Write(Log.Type.Warning, $"Licence {path} rejected: {ex.Message}");
                Status = ex.Message;
            }
            OnPropertyChanged(string.Empty);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Without a given kind, the licence is checked for each kind it names until one passes,
        /// so the screen can show any licence that is genuine and current.
        /// </summary>
        private static GuiTypes ProgramGuiType(string path)
        {
            foreach (GuiTypes candidate in Enum.GetValues(typeof(GuiTypes)))
            {
                if (candidate == GuiTypes.None)
                {
                    continue;
                }
                try
                {
                    LicenseFile.ReadAndCheck(path, candidate, DateTime.UtcNow);
                    return candidate;
                }
                catch (LicenseException)
                {
                }
            }
            return GuiTypes.None;
        }
    }
}
