using System;

namespace NativeMessageProcessing
{
    /// <summary>
    /// Three values kept together, the last of them the time they were recorded.
    /// </summary>
    public class TimedRecord<T1, T2, T3> : Tuple<T1, T2, T3>
    {
        public TimedRecord(T1 item1, T2 item2, T3 item3) : base(item1, item2, item3)
        {
        }
    }
}
