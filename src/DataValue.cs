/*
 * Holds a named PLC value with a type tag and gives it value equality. Values tagged "float" match
 * within 1E-6, values tagged "bool" compare directly, and anything else falls back to
 * object.Equals. Name and DataType are never compared.
 */
using System;

namespace WindowsService1
{
    public class DataValue
    {
        public string Name { get; set; }
        public object Value { get; set; } // 动态类型：short/float
        public string DataType { get; set; }

        // 重写 Equals 比较逻辑
        public override bool Equals(object obj)
        {
            if (obj is DataValue other)
            {
                if (Value == null && other.Value == null) return true;
                if (Value == null || other.Value == null) return false;

                // 类型匹配检查
                switch (DataType?.ToLower())
                {
                    case "float":
                        // If the tag says float but a value is boxed as another type, the code
                        // falls through to Value.Equals, so a boxed short 3 and a float 3f are
                        // unequal.
                        if (Value is float && other.Value is float)
                        {
                            float f1 = (float)Value;
                            float f2 = (float)other.Value;
                            return Math.Abs(f1 - f2) < 1E-6f;
                        }
                        break;
                    case "bool":
                        if (Value is bool && other.Value is bool)
                        {
                            return (bool)Value == (bool)other.Value;
                        }
                        break;
                    default:
                        // 其他类型直接使用 object.Equals
                        break;
                }

                // 默认对象值比较
                return Value.Equals(other.Value);
            }
            return false;
        }

        /// <summary>
        /// Floats hash to 0 so that two values within the tolerance still land in the same bucket.
        /// </summary>
        public override int GetHashCode()
        {
            // 浮点数按误差比较，不参与哈希
            return Value is float ? 0 : Value?.GetHashCode() ?? 0;
        }
    }
}
