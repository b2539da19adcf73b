using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem;

namespace ToolControlGUI.Licensing
{
    /// <summary>
    /// What a checked licence grants (see <see cref="LicenseFile"/>). Only the check makes one,
    /// so a LicenseInfo always stands for a licence that passed it.
    /// </summary>
    public class LicenseInfo
    {
        public string Customer { get; }

        /// <summary>The kinds of program the licence covers.</summary>
        public IReadOnlyList<GuiTypes> Products { get; }

        /// <summary>The first day covered (UTC).</summary>
        public DateTime Issued { get; }

        /// <summary>The last day covered (UTC); null when the licence does not end.</summary>
        public DateTime? Expires { get; }

        /// <summary>Whether the licence enables the customer API.</summary>
        public bool CustomerApiEnabled { get; }

        //---------------------------------------------------------------------------------------------
        internal LicenseInfo(string customer, IEnumerable<GuiTypes> products, DateTime issued, DateTime? expires, bool customerApiEnabled)
        {
            Customer = customer;
            Products = products.ToList();
            Issued = issued;
            Expires = expires;
            CustomerApiEnabled = customerApiEnabled;
        }

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            return $"Licence of '{Customer}' for {string.Join(", ", Products)}, {Issued:yyyy-MM-dd} to " +
                   $"{(Expires.HasValue ? Expires.Value.ToString("yyyy-MM-dd") : "(no end)")}, customer API {CustomerApiEnabled}";
        }
    }
}
