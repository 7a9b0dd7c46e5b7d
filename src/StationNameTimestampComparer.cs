using System.Collections.Generic;

namespace WindowsService1
{
    /// <summary>
    /// Matches readings by Name and exact Timestamp only; MainValue is ignored, so differing values
    /// still count as duplicates.
    /// </summary>
    public class StationNameTimestampComparer : IEqualityComparer<StationData>
    {
        public bool Equals(StationData x, StationData y)
        {

            // Check whether the compared objects reference the same data.
            if (ReferenceEquals(x, y)) return true;

            // Check whether any of the compared objects is null.
            if (x is null || y is null)
                return false;

  
            if (x.Name != y.Name)
                return false;

           

            // DateTime equality compares ticks only, so Kind is ignored.
            return x.Timestamp == y.Timestamp;
        }

        public int GetHashCode(StationData obj)
        {
            if (obj == null)
                return 0;

            // 使用 Name 和 Timestamp 生成哈希码
            int hash = 17;
            hash = hash * 23 + (obj.Name?.GetHashCode() ?? 0);
            hash = hash * 23 + (obj.Timestamp.GetHashCode());

            return hash;
        }
    }
}
