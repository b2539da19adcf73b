namespace ToolControlSystem.Enums
{
    /// <summary>
    /// The device's events. Each number is stable (the service keeps it and queued logs hold the
    /// name): the category's number (<see cref="EventLogCategories"/>) times 100 plus the event's
    /// number within its category. New events take new numbers; numbers are never reused.
    /// </summary>
    public enum EventLogTypes
    {
        None = 0,

        // Access (1xx)
        AccessSessionStarted = 101,
        AccessSessionCompleted = 102,
        AccessDeniedIssuedToolLockOut = 103,
        AccessUnlockedFailedUnauthorizedUser = 104,
        AccessUnlockedStarted = 105,
        AccessUnlockedCompleted = 106,
        AccessUnlockedStartedSpontaneous = 107,
        AccessUnlockedCompletedSpontaneous = 108,
        AccessUnlockWithAttendantBypass = 109,
        AccessDoorStarted = 110,
        AccessDoorCompleted = 111,
        AccessDrawerOpen = 112,
        AccessDrawerClose = 113,
        AccessDrawerFailedBadScan = 114,
        AccessDrawerFailedIncompleteScan = 115,
        AccessSecurityImageTaken = 116,

        // Power (2xx)
        PowerStarted = 201,
        PowerCompleted = 202,
        PowerCompletedLowBattery = 203,
        PowerCompletedWindowsSession = 204,
        PowerFailedEmergencyBattery = 205,
        PowerFailedImproper = 206,
        PowerShutdownUnlocked = 207,
        PowerFastBootWakeFromSleepError = 208,

        // Audit (3xx)
        AuditStarted = 301,
        AuditCompleted = 302,
        AuditFailed = 303,
        AuditSecondUser = 304,
        AuditDrawerConfirmed = 305,
        AuditDrawerDeclined = 306,
        AuditToolConfirmed = 307,
        AuditToolDeclined = 308,

        // Configuration (4xx)
        ConfigurationStarted = 401,
        ConfigurationCompleted = 402,
        ConfigurationCanceled = 403,

        // Training (5xx)
        TrainingDrawerStarted = 501,
        TrainingDrawerNewTools = 502,
        TrainingDrawerCompleted = 503,
        TrainingDrawerFailed = 504,
        TrainingToolStarted = 505,
        TrainingToolCompleted = 506,
        TrainingToolFailed = 507,
        TrainingDrawerRectanglesScaleFactorCorrected = 508,

        // Calibration (6xx)
        CalibrationTargetIntensityChanged = 601,
        CalibrationShutterWidthChanged = 602,

        // Diagnostics (7xx)
        DiagnosticsModeStarted = 701,
        DiagnosticsModeEnded = 702,
        DiagnosticsHardwareReinitForced = 703,
        DiagnosticsAntenna = 704,
        DiagnosticsHardDriveCacheRepairSucceeded = 705,
        DiagnosticsHardDriveCacheRepairFailed = 706,
        DiagnosticsHardDriveCacheIgnored = 707,

        // Tool process (8xx)
        ToolProcessTrackingBagTagManuallyConfirmedByUser = 801,
        ToolProcessTrackingBagPickupCancelled = 802,
        ToolProcessTrackingBagNotInCompartment = 803,
        ToolProcessTrackingBagTagUnattached = 804,

        // Tool confirmation (9xx)
        ToolConfirmationToolInfoConfirmAccepted = 901,
        ToolConfirmationReturnOthersToolConfirmed = 902,
        ToolConfirmationReturnVerificationDeclined = 903,

        // Parameter (10xx)
        ParameterRfidDiagnosticTagChanged = 1001,
        ParameterRfidReadTimeChanged = 1002,
        ParameterRfidReaderSettingsChanged = 1003,
        ParameterSecondaryBadgeScannerIdChanged = 1004,

        // Battery (11xx)
        BatteryChargeError = 1101,
        BatteryFailedError = 1102,

        // Tool sync (12xx)
        ToolSyncInfoClearedDueToConflict = 1201,
        // A tool the service handed to the device (tool responsibility update).
        ToolSyncRestocked = 1202,

        // Tool status (13xx)
        ToolStatusAdded = 1301
    }
}
