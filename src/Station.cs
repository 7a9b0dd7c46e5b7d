namespace WindowsService1
{
    /// <summary>
    /// 数采类型枚举
    /// </summary>
    public enum AcquisitionType
    {
        /// <summary>
        /// Values number from 0 in declaration order; inserting a member renumbers later ones.
        /// </summary>
        PPM,
        Axis,
        Cylinder,
        LRobot
    }

    /// <summary>
    /// PLC点位数据类型枚举
    /// </summary>
    public enum PLCDataType
    {
        Short,
        Float
    }
}
