/*
 * Decides when two StationData readings count as the same. Names must match exactly, and MainValue
 * must match, with float or double within 1e-6 and other types through object.Equals. Timestamps
 * must lie under one millisecond apart. The hash uses only the exactly compared parts, so tolerant
 * matches still hash alike in sets and dictionaries.
 */
using System;
using System.Collections.Generic;

namespace WindowsService1
{
    public class StationDataComparer : IEqualityComparer<StationData>
    {
        // 浮点误差阈值（根据业务需求调整）
        private const float FloatEpsilon = 1e-6f;

        public bool Equals(StationData x, StationData y)
        {
            // 处理null情况
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;

            // 比较字符串字段
            if (x.Name != y.Name) return false;

            // 比较MainValue（动态类型）
            // 特殊处理浮点数精度问题
            if (x.MainValue is float floatX && y.MainValue is float floatY)
            {
                if (Math.Abs(floatX - floatY) > FloatEpsilon)
                    return false;
            }
            else if (x.MainValue is double doubleX && y.MainValue is double doubleY)
            {
                // 处理 double 类型的精度问题
                double doubleEpsilon = FloatEpsilon;
                if (Math.Abs(doubleX - doubleY) > doubleEpsilon)
                    return false;
            }
            else if (!Equals(x.MainValue, y.MainValue))
            {
                return false;
            }

            // 比较Timestamp（考虑毫秒级精度）
            TimeSpan timeDifference = x.Timestamp - y.Timestamp;
            // The gap must be strictly under 1 ms: readings 0.5 ms apart match, but readings 1.0
            // ms apart do not. The sign is dropped, so argument order does not matter.
            return Math.Abs(timeDifference.TotalMilliseconds) < 1;
        }

        public int GetHashCode(StationData obj)
        {
            // 处理null情况
            if (obj == null) return 0;

            // The hash combines Name and any non-floating MainValue with the 17/23 multipliers.
            // Float, double and Timestamp are left out because equal items may differ slightly in
            // them.
            int hash = 17;

            // 组合Name的哈希
            hash = hash * 23 + (obj.Name?.GetHashCode() ?? 0);

            // 组合MainValue的哈希（浮点数按误差比较，不参与哈希）
            if (!(obj.MainValue is float) && !(obj.MainValue is double))
            {
                // 非浮点数直接组合哈希
                hash = hash * 23 + (obj.MainValue?.GetHashCode() ?? 0);
            }

            // Timestamp 按 1 毫秒内比较，不参与哈希

            return hash;
        }
    }
}
