using System;
using RALLAVIK.SMSServiceClient.ConfigurationNs;

namespace RALLAVIK.SMSService
{
    /// <summary>
    /// Lists the possible exceptions for the send hours
    /// </summary>
    [Flags()]
    enum SendExceptions
    {
        none = 0,
        timeInterval = 1,
        saturday = 2,
        sunday = 4,
        all = 7
    }
}
