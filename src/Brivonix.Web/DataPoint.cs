/*
 * Records a byte count together with the start and end times of one measured interval.
 */
using System;

namespace Brivonix.Web
{
    struct DataPoint {
        public DateTime start;
        public DateTime end;
        public long byteCount;
    }
}
