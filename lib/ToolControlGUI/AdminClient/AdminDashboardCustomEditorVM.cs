using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Linq;
using Common;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlGUI.Shared;
using ToolControlSystem.LocalizedEnums;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.AdminClient
{
    /// <summary>
    /// The body of the dashboard editor: the customizations of the display's current location
    /// (its dashboard), each a name and a text. Finish stores those changed (a location without
    /// one gets a new dashboard customization); Cancel keeps the stored ones.
    /// </summary>
    public class AdminDashboardCustomEditorVM : NotifyPropertyChangedBase, IStandardOverlayContent
    {
        private readonly IDisplayManagerInfo mInfo;
        private readonly int mLocationId;
        private readonly Dictionary<int, string> mStoredData = new Dictionary<int, string>();
        private WcfCustomization mSelectedCustomization;

        //---------------------------------------------------------------------------------------------
        public AdminDashboardCustomEditorVM(IDisplayManagerInfo info)
        {
            mInfo = info;
            mLocationId = info.CurrentLocation?.Id ?? info.EventInfo?.DeviceLocationId ?? -1;
            Customizations = new ObservableCollection<WcfCustomization>(DisplayDbReader.Read(info, connection => ReadLocationCustomizations(connection, mLocationId)) ?? new List<WcfCustomization>());
            foreach (WcfCustomization customization in Customizations)
            {
                mStoredData[customization.Id] = customization.Data;
            }
            if (Customizations.Count == 0)
            {
                Customizations.Add(new WcfCustomization { Id = 0, Name = EnumStrings.HotLinkTargetTypes_DashboardTab, Data = string.Empty });
            }
            mSelectedCustomization = Customizations[0];
        }

        /// <summary>The customizations of the location.</summary>
        public ObservableCollection<WcfCustomization> Customizations { get; }

        /// <summary>The customization edited (bound two-way).</summary>
        public WcfCustomization SelectedCustomization
        {
            get => mSelectedCustomization;
            set
            {
                mSelectedCustomization = value;
                OnPropertyChanged(nameof(SelectedCustomization));
                OnPropertyChanged(nameof(Data));
            }
        }

        /// <summary>The text of the customization edited (bound two-way).</summary>
        public string Data
        {
            get => mSelectedCustomization?.Data ?? string.Empty;
            set
            {
                if (mSelectedCustomization != null)
                {
                    mSelectedCustomization.Data = value ?? string.Empty;
                    OnPropertyChanged(nameof(Data));
                }
            }
        }

        public bool CanFinish => mLocationId >= 0;

        public bool CanCancel => true;

        //---------------------------------------------------------------------------------------------
        /// <summary>Stores the customizations changed (a new one with a new ID, as the location's).</summary>
        public bool FinishRequest()
        {
            List<WcfCustomization> changed = Customizations
                .Where(c => c.Id <= 0 ? !string.IsNullOrEmpty(c.Data) : !mStoredData.TryGetValue(c.Id, out string stored) || stored != c.Data)
                .ToList();
            if (changed.Count == 0)
            {
                return true;
            }
            DisplayDbReader.Run(mInfo, connection =>
            {
                var customizations = new CustomizationDb(connection, true);
                foreach (WcfCustomization customization in changed)
                {
                    bool isNew = customization.Id <= 0;
                    if (isNew)
                    {
                        customization.Id = NextCustomizationId(connection);
                    }
                    customizations.Add(customization);
                    if (isNew)
                    {
                        customizations.AddLocationRelations(new[] { new WcfCustomizationRelation { CustomizationId = customization.Id, RelatedId = mLocationId } });
                    }
                    mStoredData[customization.Id] = customization.Data;
                }
            });
            Log.Write($"Dashboard customizations of location {mLocationId} stored: {string.Join(", ", changed.Select(c => c.Id))}");
            return true;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Puts the stored texts back.</summary>
        public bool CancelRequest()
        {
            foreach (WcfCustomization customization in Customizations.Where(c => mStoredData.ContainsKey(c.Id)))
            {
                customization.Data = mStoredData[customization.Id];
            }
            OnPropertyChanged(nameof(Data));
            return true;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The customizations of the location, by name (the dashboard shows them so too).</summary>
        internal static List<WcfCustomization> ReadLocationCustomizations(DbConnection connection, int locationId)
        {
            var list = new List<WcfCustomization>();
            using (DbCommand command = DalFactory.GetDbCommand(
                @"SELECT c.ID, c.Name, c.Data FROM Customizations c
                  INNER JOIN LocationDefaultCustomizations l ON l.CustomizationID = c.ID
                  WHERE l.LocationID = @locationId ORDER BY c.Name", connection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@locationId", SqlDbType.Int, locationId));
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(new WcfCustomization
                        {
                            Id = reader.GetInt32(0),
                            Name = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                            Data = reader.IsDBNull(2) ? string.Empty : reader.GetString(2)
                        });
                    }
                }
            }
            return list;
        }

        //---------------------------------------------------------------------------------------------
        private static int NextCustomizationId(DbConnection connection)
        {
            using (DbCommand command = DalFactory.GetDbCommand("SELECT COALESCE(MAX(ID), 0) + 1 FROM Customizations", connection))
            {
                return System.Convert.ToInt32(command.ExecuteScalar());
            }
        }
    }
}
