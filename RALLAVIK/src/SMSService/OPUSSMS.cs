namespace RALLAVIK.SMSService
{
    static class OPUSSMS
    {
        /// <summary>
        /// The SMS.Status values the sender writes.
        /// </summary>
        internal enum SMSStatus
        {
            SENT = 2,
            SENT_AND_ANSWERED = 4,
            FAILURE = 8,
            EXCEPTION = 32,
            EXPIRED = 64
        }
    }
}
