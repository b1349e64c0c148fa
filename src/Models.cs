namespace LanmeLio.Replace {
    /// <summary>How urgently a replacement is needed.</summary>
    internal enum NeedLevel { Unknown = -1, None, Plan, Now }

    /// <summary>The user's own answer.</summary>
    internal enum Answer { None, Yes, No, NotSure }

    /// <summary>
    /// NoBefore is 0, so a default CompareKind reads as no before reading.
    /// </summary>
    internal enum CompareKind { NoBefore, NoBatteryNow, Same, Swapped, Unclear }

    /// <summary>What a pass of the swelling check found.</summary>
    internal enum SwellResult { NotStarted, Incomplete, NoSigns, NotSure, Danger }

    /// <summary>
    /// None is 0 and so is the default value.
    /// </summary>
    internal enum SwapTrack { None, Removable, Internal }

    /// <summary>What BitLocker says, if anything.</summary>
    internal enum BitLockerState { Unknown, Off, On, Encrypting, Decrypting, Suspended, Locked, WaitingForActivation }
}
