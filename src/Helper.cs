using System;

namespace Torritix.Common.DiagWrapper.Helper
{
    public enum STATUSCODE
    {
        STATUSCODE_PASS,
        STATUSCODE_FAIL,
        STATUSCODE_CANCELLED
    }

    public delegate void RunTestCallback(CallbackData data);

    /// <summary>
    /// Progress of one run, handed to the RunTest callback at 0 and at 100 percent.
    /// </summary>
    public class CallbackData
    {
        public int PercentageComplete;
        public DateTime TestStartTime;
        public DateTime TestEndTime;
        public string DevId;
        public int TestId;
        public string TestName;
        public string TestKey;
    }
}
