namespace ValbeVel
{
    /// <summary>
    /// The headset's stimulation status byte, as the device reports and accepts it.
    /// </summary>
    public enum HeadsetStimulationStatus : byte
    {
        Unknown,
        Idle,
        SelfDiagnostic,
        WaitForElectrodes,
        ElectrodesDetected,
        WaitForUser,
        UserDetected,
        RampUp,
        CurrentHold,
        RampDown,
        QuickRampDown,
        Fault
    }

    /// <summary>
    /// The error code byte the headset reports; LostConnection and ReadWriteFailure are raised by
    /// the app itself.
    /// </summary>
    public enum HeadsetErrorCode : byte
    {
        NoError,
        UnknownError,
        BatteryLow,
        ChargerConnected,
        NoEegSignal,
        NoUser,
        HighCurrentWhileNotWearing,
        LostConnection,
        ReadWriteFailure
    }

    /// <summary>
    /// Values 2 to 14 are written in hex into the characteristic UUIDs; 1 is the service.
    /// </summary>
    public enum HeadsetCharacteristic
    {
        Resistance = 2,
        TargetCurrent,
        MeasuredCurrent,
        StimulationStatus,
        BatteryLevel,
        Ticket,
        ErrorCode,
        Sound,
        Settings,
        ManufacturerName,
        SerialNumber,
        HarwardRevision,
        FirmwareRevision
    }

    /// <summary>
    /// The setting id byte written before a setting's value.
    /// </summary>
    public enum HeadsetSetting : byte
    {
        TargetCurrent = 1,
        CurrentRampUpRate,
        CurrentRampDownRate,
        CurrentQuickRampDown,
        UserDetectedThresholdResistance,
        BatteryLowerProtectionLimit,
        SkipElectrodeDetection,
        DisableTickets,
        MinTicketTime,
        MaxStimulationTime,
        CurrentAbsMax
    }

    public enum HeadsetStimulationModes
    {
        Active,
        LowActive,
        Zero,
        Sham
    }

    public enum TreatmentSessionControllerState
    {
        Undefined,
        Started,
        Stimulating,
        StimulationPaused,
        Finished,
        Stopped,
        DialogueContinued,
        DialogueEnded,
        CompletedSessionLoaded
    }

    public enum LoginUserResult
    {
        Success,
        NetworkError,
        Failure
    }

    public enum RegisterUserResult
    {
        Success,
        NetworkError,
        AlreadyRegistered,
        ServerFailure,
        Failure
    }

    public enum SessionCompletedState
    {
        Completed,
        Next,
        Upcoming
    }

    /// <summary>
    /// Analytics event names: ToString() is the name sent.
    /// </summary>
    public enum TrackingEvent
    {
        APP_START,
        USER_SIGNUP,
        USER_LOGIN,
        USER_LOGOUT,
        VIEW_SHOWN,
        SESSION_STATUS_CHANGED,
        ERROR,
        STIMULATION,
        TINGLE,
        NOTIFICATIONS_ALLOWED,
        VIDEO_START,
        VIDEO_END,
        HEADSET_ERROR,
        HEADSET_STATUS
    }
}
