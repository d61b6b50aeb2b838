using System;

namespace Zalriza.Common
{
    public class DateOper
    {
        /// <summary>
        /// 当前时间距1970-01-01 UTC的毫秒数
        /// </summary>
        public static long currentTimeMillis()
        {
            // One tick is 100 ns, so dividing by 10000 gives milliseconds. Example: 1 second is
            // 10,000,000 ticks, which is 1000 ms.
            return (DateTime.UtcNow.Ticks - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks) / 10000L;
        }
    }
}
