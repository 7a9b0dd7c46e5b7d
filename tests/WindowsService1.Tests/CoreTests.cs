/*
 * Unit tests that pin down the service's core helpers: the three-level XML lookup, the equality
 * comparers for station readings, Unix time and byte-pair conversion, cleanup of dated log
 * folders, and the building of MQTT messages from readings. Each test builds its input inline.
 * Only the logger test touches the disk, under a Log/LogInfo folder relative to the working
 * directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace WindowsService1.Tests
{
    public class XmlConfigReaderTests
    {
        /// <summary>
        /// Two nested Device elements give the main and sub levels, and the Type element's name
        /// attribute gives the third key, so the only path is Line1, Drill, BitNumber.
        /// </summary>
        private const string Xml =
            "<Root><Device name=\"Line1\"><Device name=\"Drill\"><Type name=\"BitNumber\">D100</Type></Device></Device></Root>";

        [Fact]
        public void FindsValuesByMainSubAndTypeAndMissingLevelGivesFalse()
        {
            var reader = new XmlConfigReader(Xml);

            Assert.True(reader.TryGetValue("Line1", "Drill", "BitNumber", out string value));
            Assert.Equal("D100", value);
            // A wrong name at any of the three levels gives false, and the out value is reset to
            // null rather than left at D100.
            Assert.False(reader.TryGetValue("Line1", "Saw", "BitNumber", out value));
            Assert.Null(value);
            Assert.False(reader.TryGetValue("Line2", "Drill", "BitNumber", out _));
            Assert.False(reader.TryGetValue("Line1", "Drill", "Speed", out _));
            Assert.Equal("D100", reader.GetAllData()["Line1"]["Drill"]["BitNumber"]);
        }
    }

    public class ComparerTests
    {
        private static readonly DateTime Time = new DateTime(2024, 1, 1, 8, 0, 0, 0);

        private static StationData Data(string name, object value, DateTime time) =>
            new StationData { Name = name, MainValue = value, Timestamp = time };

        [Fact]
        public void StationDataComparerAllowsFloatErrorAndUnderOneMillisecond()
        {
            var comparer = new StationDataComparer();

            // AddTicks(9000) is 0.9 ms and the floats differ by about 5e-7, so both fall inside
            // the tolerance. A gap of 0.001 in value, or of a full millisecond in time, does not.
            Assert.True(comparer.Equals(Data("A", 1.0f, Time), Data("A", 1.0000005f, Time.AddTicks(9000))));
            Assert.False(comparer.Equals(Data("A", 1.0f, Time), Data("A", 1.001f, Time)));
            Assert.False(comparer.Equals(Data("A", 1.0f, Time), Data("A", 1.0f, Time.AddMilliseconds(1))));
            // A different name, or a double value against a float, makes the readings unequal even
            // with the same time and number.
            Assert.False(comparer.Equals(Data("A", 1.0f, Time), Data("B", 1.0f, Time)));
            Assert.False(comparer.Equals(Data("A", 1.0f, Time), Data("A", 1.0, Time)));
        }

        [Fact]
        public void StationDataComparerKeepsOneOfTwoMatchingReadingsInAHashSet()
        {
            var comparer = new StationDataComparer();

            // A HashSet merges two items only when their hash codes also match. These cases check
            // that GetHashCode puts readings 0.3 ms apart, or about 5e-7 apart as float or as
            // double, into the same bucket.
            Assert.Single(new HashSet<StationData>(comparer) { Data("A", 1.0f, Time), Data("A", 1.0f, Time.AddTicks(3000)) });
            Assert.Single(new HashSet<StationData>(comparer) { Data("A", 0.9999995f, Time), Data("A", 1.0f, Time) });
            Assert.Single(new HashSet<StationData>(comparer) { Data("A", 0.9999995, Time), Data("A", 1.0, Time) });
        }

        [Fact]
        public void StationNameTimestampComparerLooksAtNameAndTimestampOnly()
        {
            var comparer = new StationNameTimestampComparer();

            // Both Equals and GetHashCode ignore the value, while a single tick of difference in
            // time already counts. Comparing with null gives false.
            Assert.True(comparer.Equals(Data("A", 1.0f, Time), Data("A", 9.0f, Time)));
            Assert.Equal(comparer.GetHashCode(Data("A", 1.0f, Time)), comparer.GetHashCode(Data("A", 9.0f, Time)));
            Assert.False(comparer.Equals(Data("A", 1.0f, Time), Data("A", 1.0f, Time.AddTicks(1))));
            Assert.False(comparer.Equals(Data("A", 1.0f, Time), null));
        }

        [Fact]
        public void DataValueComparesFloatsWithToleranceAndTwoNullsAreEqual()
        {
            // Floats 0.1 and 0.1000005 count as equal and Name takes no part. Two null Values with
            // the same DataType are equal, while a null against 1.0 is not.
            Assert.Equal(new DataValue { Value = 0.1000000f, DataType = "Float" }, new DataValue { Value = 0.1000005f, DataType = "Float" });
            Assert.NotEqual(new DataValue { Value = 0.1f, DataType = "Float" }, new DataValue { Value = 0.2f, DataType = "Float" });
            Assert.Equal(new DataValue { Name = "A", DataType = "Float" }, new DataValue { Name = "B", DataType = "Float" });
            Assert.NotEqual(new DataValue { Value = 1.0f, DataType = "Float" }, new DataValue { DataType = "Float" });
        }
    }

    public class HelperTests
    {
        [Fact]
        public void ToUnixTimeMillisecondsOfUtcDateAndByteReverse()
        {
            // Midnight of 2024-01-01 UTC is 1704067200 s after the Unix epoch; adding 123 ms gives
            // 1704067200123. ByteReverse swaps the bytes of each pair, so 1 2 3 4 becomes 2 1 4 3.
            Assert.Equal(1704067200123L, new DateTime(2024, 1, 1, 0, 0, 0, 123, DateTimeKind.Utc).ToUnixTimeMilliseconds());
            Assert.Equal(new byte[] { 2, 1, 4, 3 }, new byte[] { 1, 2, 3, 4 }.ByteReverse());
        }
    }

    public class LoggerTests
    {
        [Fact]
        public void ForceCleanupDeletesDatedFoldersOlderThanSevenDaysOnly()
        {
            // Folder names use yyyyMMdd of local time. The folder eight days old must be deleted,
            // while yesterday's and one whose name is no date must stay.
            string root = Path.Combine("Log", "LogInfo");
            string old = Path.Combine(root, DateTime.Now.AddDays(-8).ToString("yyyyMMdd"));
            string yesterday = Path.Combine(root, DateTime.Now.AddDays(-1).ToString("yyyyMMdd"));
            string other = Path.Combine(root, "keep-me");
            foreach (string dir in new[] { old, yesterday, other })
            {
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "Info.log"), "x");
            }

            Logger.ForceCleanupOldLogs();

            Assert.False(Directory.Exists(old));
            Assert.True(Directory.Exists(yesterday));
            Assert.True(Directory.Exists(other));
        }
    }

    public class MqttDataServiceTests
    {
        private static Dictionary<AcquisitionType, Dictionary<string, string>> Addresses(AcquisitionType type, Dictionary<string, string> addresses) =>
            new Dictionary<AcquisitionType, Dictionary<string, string>> { [type] = addresses };

        private static Dictionary<AcquisitionType, CollectionGroupConfig> Groups(AcquisitionType type, string start, int length) =>
            new Dictionary<AcquisitionType, CollectionGroupConfig>
            {
                [type] = new CollectionGroupConfig { Name = type.ToString(), StartAddress = start, Length = length, Types = new Dictionary<string, TypeConfig>() }
            };

        [Fact]
        public void EmptyListGivesNull()
        {
            // An empty reading list gives null even when the address and group maps are null.
            Assert.Null(MqttDataService.CreateMqttMessage("test", AcquisitionType.PPM, new List<StationData>(), null, null));
        }

        [Fact]
        public void PpmItemSpansItsValueInSecondsAndRepeatedEndTimeIsLeftOut()
        {
            var addresses = Addresses(AcquisitionType.PPM, new Dictionary<string, string> { ["UnitPPM"] = "D100" });
            var groups = Groups(AcquisitionType.PPM, "D100", 6);
            var end = new DateTime(2024, 1, 1, 8, 0, 5, 0);
            var values = new List<StationData> { new StationData { Name = "UnitPPM", MainValue = 2.5, Timestamp = end } };

            var message = MqttDataService.CreateMqttMessage("test", AcquisitionType.PPM, values, addresses, groups);

            var item = message.taglist[0].collection_items["UnitPPM"];
            // 2.5 s becomes 2500, and Start_Time is End_Time less that span: 08:00:05.000 minus
            // 2.500 s is 08:00:02.500.
            Assert.Equal(2500, item.Item_Value);
            Assert.Equal("2024-01-01 08:00:02.500", item.Start_Time);
            Assert.Equal("2024-01-01 08:00:05.000", item.End_Time);

            // The second call has the same end time for UnitPPM and only a new value, yet it gives
            // null. So CreateMqttMessage remembers the end times it has used from one call to the
            // next.
            values[0].MainValue = 3.0;
            Assert.Null(MqttDataService.CreateMqttMessage("test", AcquisitionType.PPM, values, addresses, groups));
        }

        [Fact]
        public void AxisValuesAreNamedByTheTypeAtStartAddressPlusTwoI()
        {
            // Z is listed first so that names cannot come from dictionary order. Reading i is
            // matched to the address StartAddress plus 2i, so D200, D202 and D204 give X, Y and Z,
            // and the StationData names are not used.
            var addresses = Addresses(AcquisitionType.Axis, new Dictionary<string, string> { ["Z"] = "D204", ["X"] = "D200", ["Y"] = "D202" });
            var groups = Groups(AcquisitionType.Axis, "D200", 6);
            var values = new List<StationData>
            {
                new StationData { Name = "first", MainValue = 1.5f },
                new StationData { Name = "second", MainValue = 2.25f },
                new StationData { Name = "third", MainValue = 3.125f }
            };

            var items = MqttDataService.CreateMqttMessage("test", AcquisitionType.Axis, values, addresses, groups).taglist[0].collection_items;

            // 1.5f becomes 1500, so axis values are scaled by 1000 as the PPM value is.
            Assert.Equal(1500, items["X"].Item_Value);
            Assert.Equal(2250, items["Y"].Item_Value);
            Assert.Equal(3125, items["Z"].Item_Value);
        }
    }
}
