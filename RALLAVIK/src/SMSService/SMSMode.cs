namespace RALLAVIK.SMSService
{
    /// <summary>
    /// The SMSMode written to SMSService: normal sending, a time or day pause, or manual mode.
    /// </summary>
    enum SMSMode
    {
        Auto = 1,
        OSA = 2,
        Manual = 3
    }
}
