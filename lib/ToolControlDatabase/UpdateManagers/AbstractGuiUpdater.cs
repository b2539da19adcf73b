using System;
using System.Data.Common;
using Common;
using Microsoft.Practices.Composite.Events;
using ToolControlDatabase.ChangeLogging;
using ToolControlGUI;
using ToolControlSystem.Enums;

namespace ToolControlDatabase.UpdateManagers
{
    /// <summary>
    /// A change made on the device: <see cref="ManageUpdate"/> applies it to the database through
    /// the <see cref="IDbUpdateManager"/> the subclass gives, then tells the rest of the program
    /// (screens, the service connection) through the event aggregator; the service connection
    /// sends it on from the pending-update queue.
    /// </summary>
    public abstract class AbstractGuiUpdater
    {
        /// <summary>Where database errors of this change are reported from.</summary>
        public abstract ConditionLocations ConditionLocation { get; }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Writes the change (on the log info's connection, or on one opened from its connection
        /// string for this change only), then fires the subclass's events if an aggregator is given.
        /// A database error comes out as a ToolControlException at <see cref="ConditionLocation"/>;
        /// with <paramref name="catchAndLogErrors"/> every error is only logged, for callers such as
        /// timers that have no one to hand it to.
        /// </summary>
        public void ManageUpdate(LogInfo logInfo, IEventAggregator eventAggregator, bool catchAndLogErrors = false)
        {
            try
            {
                SqlErrorCatcher.SqlToToolControlWrapper(() => UpdateDatabase(logInfo), ConditionLocation);
                if (eventAggregator != null)
                {
                    FireEvents(eventAggregator);
                }
            }
            catch (Exception ex) when (catchAndLogErrors)
            {
                Log.Write(Log.Type.Error, $"{GetType().Name} failed at {ConditionLocation}");
                Log.Write(ex);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Sends the change to the service directly, for the kinds of change that support it.</summary>
        protected abstract void InternalUpdateToService(IDisplayManagerInfo info);

        //---------------------------------------------------------------------------------------------
        /// <summary>Tells the program about the change once it is in the database.</summary>
        protected abstract void FireEvents(IEventAggregator eventAggregator);

        //---------------------------------------------------------------------------------------------
        /// <summary>The updater that writes the change.</summary>
        protected abstract IDbUpdateManager GetUpdater();

        //---------------------------------------------------------------------------------------------
        private void UpdateDatabase(LogInfo logInfo)
        {
            if (logInfo == null)
            {
                throw new ArgumentNullException(nameof(logInfo));
            }
            IDbUpdateManager updater = GetUpdater();
            if (logInfo.DbConnection != null)
            {
                updater.ManageUpdate(logInfo);
                return;
            }
            using (DbConnection connection = DalFactory.GetDbConnection(logInfo.ConnectionString))
            {
                connection.Open();
                updater.ManageUpdate(logInfo.WithConnection(connection));
            }
        }
    }
}
