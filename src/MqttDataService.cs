/*
 * Turns batches of StationData readings into message objects whose property names match the JSON
 * keys. CreateMqttMessage looks up the address map and collection group for the acquisition type.
 * It passes the batch to ProcessPPMData or ProcessFloatData, which fill a name-to-OperationData
 * dictionary, and then wraps that dictionary with the static identity fields. PPM items become
 * timed operations whose start is the reading's timestamp minus the scaled value in milliseconds,
 * checked against the static _lastSentData. LRobotMessage builds a separate robot payload from
 * fixed list positions, while ConvertToIntegerWithThreeDecimals supplies the ×1000 integer scaling
 * used by the other paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using Newtonsoft.Json;

namespace WindowsService1
{
    /// <summary>
    /// Every member is static, so the identity fields and _lastSentData are shared by every caller
    /// in the process. Callers assign the identity fields before building messages, and any left
    /// unassigned are copied into the message as null.
    /// </summary>
    public class MqttDataService
    {
        // MQTT 配置
        public static string BU_id;
        public static string District_id;
        public static string Factory_id;
        public static string Production_line_id;
        public static string Device_name;
     
        public static string Topic;
        /// <summary>
        /// Of the identity fields, this one is copied only by CreateMqttMessage; LRobotMessage puts
        /// an empty work_center_id in its payload.
        /// </summary>
        public static string Work_Center_id;

        /// <summary>
        /// Holds the last OperationData put into a PPM message for each address key, and only
        /// ProcessPPMData reads or writes it. Because it lives for the whole process, a point whose
        /// End_Time text matches the stored one is left out of later batches. Entries are written
        /// as each message is built.
        /// </summary>
        private static Dictionary<string, OperationData> _lastSentData = new Dictionary<string, OperationData>();

        // 定义 MQTT 消息的数据结构
        public class OperationData
        {
            /// <summary>
            /// Holds the reading times 1000, rounded to an int. For PPM items it also gives the
            /// number of milliseconds by which Start_Time precedes End_Time.
            /// </summary>
            public int Item_Value { get; set; }
            /// <summary>
            /// Both times are text in yyyy-MM-dd HH:mm:ss.fff. The PPM repeat check compares
            /// End_Time as this text, so two readings whose timestamps fall in the same millisecond
            /// count as the same.
            /// </summary>
            public string Start_Time { get; set; }
            public string End_Time { get; set; }
        }

        /// <summary>
        /// With Newtonsoft serialization, as in the log line of CreateMqttMessage, these lower-case
        /// property names become the JSON keys.
        /// </summary>
        public class MqttMessage
        {
            public string bu_id { get; set; }
            public string district_id { get; set; }
            public string factory_id { get; set; }
            public string production_line_id { get; set; }
            public string production_processes_id { get; set; }
            public string work_center_id { get; set; }
            public string station_id { get; set; }
            public string device_name { get; set; }
            /// <summary>
            /// CreateMqttMessage always puts exactly one TagList entry in this list.
            /// </summary>
            public List<TagList> taglist { get; set; }
        }

        public class TagList
        {
            public string device_time { get; set; }
            /// <summary>
            /// Keyed by the keys of the address map for the acquisition type, with one
            /// OperationData per point.
            /// </summary>
            public Dictionary<string, OperationData> collection_items { get; set; }
        }

        /// <summary>
        /// Builds one message with a single taglist entry for a PPM, Axis or Cylinder batch.
        /// It returns null when there is no input, the type is unknown, nothing new remains after
        /// repeat filtering, or any step throws.
        /// </summary>
        public static MqttMessage CreateMqttMessage(string source,
            AcquisitionType type,
            List<StationData> processedValues,
            Dictionary<AcquisitionType, Dictionary<string, string>> _plcAddresses,
            Dictionary<AcquisitionType, CollectionGroupConfig> _collectionGroups)
        {
            // Exceptions from the steps below are logged and turned into a null return, so callers
            // receive null instead of an exception. This covers errors rethrown by ProcessPPMData
            // and errors such as FormatException from ProcessFloatData.
            try
            {
                Logger.WriteInfo($"开始创建 MQTT 消息, 类型: {type}, 数据点数量: {processedValues?.Count ?? 0}");

                // An empty or null batch returns before the maps are indexed, so even a type
                // missing from both maps gives null here without an error log.
                if (processedValues == null || processedValues.Count == 0)
                {
                    Logger.WriteInfo("没有需要处理的数据，返回 null");
                    return null;
                }

                // Both indexers throw KeyNotFoundException for a type that is missing from either
                // map, and the catch below turns that into null.
                var addresses = _plcAddresses[type];
                var group = _collectionGroups[type];
                var collectionItems = new Dictionary<string, OperationData>();
                // One clock reading serves as device_time here and as Start_Time and End_Time for
                // the float items.
                var currentTimestamp = DateTime.Now;
                var endTimeString = currentTimestamp.ToString("yyyy-MM-dd HH:mm:ss.fff");

                Logger.WriteInfo($"处理数据类型: {type}, 当前时间: {endTimeString}");

                // Axis and Cylinder share the float path. PPM is the only type that is filtered
                // against _lastSentData.
                switch (type)
                {
                    case AcquisitionType.PPM:
                        ProcessPPMData(processedValues, addresses, group, collectionItems);
                        break;
                    case AcquisitionType.Axis:
                    case AcquisitionType.Cylinder:
                        ProcessFloatData(processedValues, addresses, group, currentTimestamp, collectionItems);
                        break;
                    default:
                        Logger.WriteError($"未知的数据类型: {type}");
                        return null;
                }

                // Beyond PPM repeats, this is also reached when every reading was unmapped, when
                // no computed float address matched the map, or when config.Length is 0.
                if (collectionItems.Count == 0)
                {
                    Logger.WriteInfo("没有有效的采集项，返回 null");
                    return null;
                }

                // production_processes_id is always empty and station_id is fixed at "1". The
                // other identity fields are read from the statics at this moment, so reassigning
                // them changes only later messages.
                var message = new MqttMessage
                {
                    bu_id = BU_id,
                    district_id = District_id,
                    factory_id = Factory_id,
                    production_line_id = Production_line_id,
                    production_processes_id = string.Empty,
                    work_center_id = Work_Center_id,
                    station_id = "1",
                    device_name = Device_name,
                    taglist = new List<TagList>
                    {
                        new TagList
                        {
                            // device_time is the build time, not the time of any reading; PPM item
                            // times come from each StationData.Timestamp instead.
                            device_time = endTimeString,
                            collection_items = collectionItems
                        }
                    }
                };

                // The message is serialized here only for the log; the caller receives the object,
                // not this text.
                Logger.WriteInfo($"MQTT 消息创建完成: {JsonConvert.SerializeObject(message, Formatting.None)}");
                return message;
            }
            catch (Exception ex)
            {
                Logger.WriteError($"创建 MQTT 消息时发生错误: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Builds one OperationData per mapped PPM reading and merges only the ones not sent before
        /// into collectionItems and _lastSentData. The reading is scaled by 1000 and treated as a
        /// duration in milliseconds that ends at the reading's Timestamp. For example, MainValue
        /// 1.25 gives Item_Value 1250, and an end time of 08:00:05.000 gives a start of
        /// 08:00:03.750.
        /// </summary>
        public static void ProcessPPMData(List<StationData> processedValues,
            Dictionary<string, string> addresses,
            CollectionGroupConfig config,
            Dictionary<string, OperationData> collectionItems)
        {
            try
            {
                Logger.WriteInfo($"开始处理 PPM 数据，数据点数量: {processedValues.Count}");
                // New items are staged here and merged only after the loop. An exception while
                // reading the batch therefore leaves both collectionItems and _lastSentData as
                // they were.
                var newCollectionItems = new Dictionary<string, OperationData>();

                foreach (var value in processedValues)
                {
                    // This is a linear search by key. When the name is missing, FirstOrDefault
                    // yields the default pair whose Key is null, and the next check treats that as
                    // not found; an empty-string key is handled the same way.
                    var addressInfo = addresses.FirstOrDefault(x => x.Key == value.Name);
                    if (!string.IsNullOrEmpty(addressInfo.Key))
                    {
                        // Convert.ToInt32 unboxes the int from the helper. A value the helper
                        // could not convert has already become 0, which gives a zero-length
                        // interval with Start_Time equal to End_Time.
                        var mainValue = Convert.ToInt32(ConvertToIntegerWithThreeDecimals(value.MainValue));
                        var endTime = value.Timestamp;
                        // A negative reading gives a positive offset here, so Start_Time falls
                        // after End_Time; for example, -0.5 becomes -500 and the start is 500 ms
                        // after the end.
                        var startTimestamp = endTime.AddMilliseconds(-mainValue);

                        var itemData = new OperationData
                        {
                            Item_Value = mainValue,
                            Start_Time = startTimestamp.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                            End_Time = endTime.ToString("yyyy-MM-dd HH:mm:ss.fff")
                        };

                        // The repeat check compares End_Time text only. A new value with the same
                        // end timestamp is skipped, and a new end timestamp is sent even if the
                        // value is unchanged.
                        if (_lastSentData.TryGetValue(addressInfo.Key, out OperationData lastData))
                        {
                            // 只比较结束时间
                            if (string.Equals(lastData.End_Time, itemData.End_Time, StringComparison.OrdinalIgnoreCase))
                            {
                                Logger.WriteInfo($"跳过重复数据点: {addressInfo.Key}");
                                continue;
                            }
                        }

                        // 只有在需要发送时才添加到集合中
                        // If the batch names the same point twice, the later entry overwrites
                        // the earlier one. Both are checked against the old _lastSentData, not
                        // against each other.
                        newCollectionItems[addressInfo.Key] = itemData;
                        Logger.WriteInfo($"处理数据点: {addressInfo.Key}, 值: {mainValue}, " +
                                       $"开始时间: {startTimestamp:yyyy-MM-dd HH:mm:ss.fff}, " +
                                       $"结束时间: {itemData.End_Time}");
                    }
                    else
                    {
                        Logger.WriteError($"未找到数据点 {value.Name} 对应的地址配置");
                    }
                }

                // 只有当有新数据时才更新集合
                foreach (var item in newCollectionItems)
                {
                    // collectionItems belongs to the caller, and an entry already in it under the
                    // same key is overwritten.
                    collectionItems[item.Key] = item.Value;
                    _lastSentData[item.Key] = item.Value;  // 更新最后发送的数据
                }

                Logger.WriteInfo($"PPM 数据处理完成，处理后的数据点数量: {collectionItems.Count}");
            }
            catch (Exception ex)
            {
                Logger.WriteError($"处理 PPM 数据时出错: {ex.Message}");
                // Rethrowing lets CreateMqttMessage log the error once more and return null.
                throw;
            }
        }

        /// <summary>
        /// Compares the value and both time strings using ordinal string equality, and treats a
        /// null on either side as different. A match is logged as a duplicate before true is
        /// returned.
        /// </summary>
        private static bool IsDataEqual(OperationData data1, OperationData data2, string addressKey)
        {
            if (data1 == null || data2 == null)
                return false;

            bool isEqual = data1.Item_Value == data2.Item_Value &&
                          data1.Start_Time == data2.Start_Time &&
                          data1.End_Time == data2.End_Time;

            if (isEqual)
            {
                Logger.WriteInfo($"检测到重复数据 - 地址: {addressKey}, " +
                               $"值: {data1.Item_Value}, " +
                               $"开始时间: {data1.Start_Time}, " +
                               $"结束时间: {data1.End_Time}");
            }

            return isEqual;
        }

        /// <summary>
        /// Fills collectionItems for Axis and Cylinder by position. Item i pairs with address
        /// D{start + 2i}, where start is config.StartAddress without its first character; with
        /// StartAddress "D100", items 0, 1 and 2 map to D100, D102 and D104. Items whose address
        /// has no entry in the map are skipped. No repeat filter applies, and Start_Time and
        /// End_Time are both endTime.
        /// </summary>
        public static void ProcessFloatData(List<StationData> processedValues,
            Dictionary<string, string> addresses,
            CollectionGroupConfig config,
            DateTime endTime,
            Dictionary<string, OperationData> collectionItems)
        {
            // The loop stops at the shorter of the batch and config.Length, so readings beyond the
            // group's length are ignored.
            for (int i = 0; i < processedValues.Count && i < config.Length; i++)
            {
                // int.Parse throws FormatException if the rest of StartAddress is not a plain
                // integer, and CreateMqttMessage then returns null for the whole batch.
                string address = $"D{int.Parse(config.StartAddress.Substring(1)) + (i * 2)}";
                // This is a reverse lookup by value. ContainsValue and FirstOrDefault each scan
                // the whole map, and if two keys share an address, the first one enumerated wins.
                if (addresses.ContainsValue(address))
                {
                    var addressInfo = addresses.FirstOrDefault(x => x.Value == address).Key;
                    var mainValue = Convert.ToInt32(ConvertToIntegerWithThreeDecimals(processedValues[i].MainValue));

                    // Assigning by key overwrites any earlier item with the same key in
                    // collectionItems.
                    collectionItems[addressInfo] = new OperationData
                    {
                        Item_Value = mainValue,
                        Start_Time = endTime.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        End_Time = endTime.ToString("yyyy-MM-dd HH:mm:ss.fff")
                    };
                }
            }
        }



        // 添加公共方法来访问LRobotMessage
        public static LRobot LRobotMessage(string source,
            AcquisitionType type,
            List<StationData> processedValues,
            Dictionary<AcquisitionType, Dictionary<string, string>> _plcAddresses,
            Dictionary<AcquisitionType, CollectionGroupConfig> _collectionGroups)
        {
            // Unlike CreateMqttMessage, this method has no try/catch. An unmapped type, a short
            // batch or a null MainValue throws to the caller.
            if (processedValues == null || processedValues.Count == 0)
            {
                return null;
            }

            var addresses = _plcAddresses[type];
            var group = _collectionGroups[type];

            // Builds a robot payload with a fixed device_name and robot_name, with one Taglist per
            // position, reading MainValue at fixed list indexes. Two-value entries put their pair
            // into x_value and z_value and fix y_value at "0". Entries built from items 20 through
            // 55 take x, y and z from three consecutive items. The highest index read is 68, so
            // the batch needs at least 69 items or ArgumentOutOfRangeException is thrown. Values
            // are written unscaled through ToString, not as the ×1000 integers that
            // CreateMqttMessage uses.
            var lRobot = new LRobot
            {
                bu_id = BU_id,
                district_id = District_id,
                factory_id = Factory_id,
                production_line_id = Production_line_id,
                production_processes_id = string.Empty,
                work_center_id = string.Empty,
                station_id = string.Empty,
                device_name = "601PWM01",
                robot_name = "LUR01",
                taglist = new List<Taglist>
                {
                    new Taglist
                    {
                        // Each entry reads DateTime.Now separately, so device_time can differ
                        // slightly between entries of one payload. robot_status, time_span and
                        // hand_status are constant strings in every entry, not values taken from
                        // the batch.
                        device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        collections_items = new Collection
                        {
                            robot_status = "1",
                            x_value = processedValues[0].MainValue.ToString(),
                            y_value = "0",
                            z_value = processedValues[1].MainValue.ToString(),
                            time_span = "2.5",
                            hand_status = "1"
                        }
                    },
                    new Taglist
                  {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[2].MainValue.ToString(),
                        y_value = "0", // 将Y轴的值固定为0
                        z_value = processedValues[3].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                },
                new Taglist
                {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[4].MainValue.ToString(),
                        y_value = "0", // 将Y轴的值固定为0
                        z_value = processedValues[5].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                },
                new Taglist
                {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[6].MainValue.ToString(),
                        y_value = "0", // 将Y轴的值固定为0
                        z_value = processedValues[7].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                },
                new Taglist
                {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[8].MainValue.ToString(),
                        y_value = "0", // 将Y轴的值固定为0
                        z_value = processedValues[9].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                },
                new Taglist
                {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[10].MainValue.ToString(),
                        y_value = "0", // 将Y轴的值固定为0
                        z_value = processedValues[11].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                },
                new Taglist
                {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[13].MainValue.ToString(),
                        y_value = "0", // 将Y轴的值固定为0
                        z_value = processedValues[14].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                },
                 new Taglist
                {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[16].MainValue.ToString(),
                        y_value = "0", // 将Y轴的值固定为0
                        z_value = processedValues[17].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                },
                new Taglist
                {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[18].MainValue.ToString(),
                        y_value = "0", // 将Y轴的值固定为0
                        z_value = processedValues[19].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                },
                new Taglist
                {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[20].MainValue.ToString(),
                        y_value = processedValues[21].MainValue.ToString(),
                        z_value = processedValues[22].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                },
                new Taglist
                {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[23].MainValue.ToString(),
                        y_value = processedValues[24].MainValue.ToString(),
                        z_value = processedValues[25].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                },
                new Taglist
                {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[26].MainValue.ToString(),
                        y_value = processedValues[27].MainValue.ToString(),
                        z_value = processedValues[28].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                },
                new Taglist
                {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[29].MainValue.ToString(),
                        y_value = processedValues[30].MainValue.ToString(),
                        z_value = processedValues[31].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                },new Taglist
                {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[32].MainValue.ToString(),
                        y_value = processedValues[33].MainValue.ToString(),
                        z_value = processedValues[34].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                }, new Taglist
                {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[35].MainValue.ToString(),
                        y_value = processedValues[36].MainValue.ToString(),
                        z_value = processedValues[37].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                }, new Taglist
                {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[38].MainValue.ToString(),
                        y_value = processedValues[39].MainValue.ToString(),
                        z_value = processedValues[40].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                },
                new Taglist
                {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[41].MainValue.ToString(),
                        y_value = processedValues[42].MainValue.ToString(),
                        z_value = processedValues[43].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                },new Taglist
                {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[44].MainValue.ToString(),
                        y_value = processedValues[45].MainValue.ToString(),
                        z_value = processedValues[46].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                },new Taglist
                {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[47].MainValue.ToString(),
                        y_value = processedValues[48].MainValue.ToString(),
                        z_value = processedValues[49].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                },new Taglist
                {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[50].MainValue.ToString(),
                        y_value = processedValues[51].MainValue.ToString(),
                        z_value = processedValues[52].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                },new Taglist
                {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[53].MainValue.ToString(),
                        y_value = processedValues[54].MainValue.ToString(),
                        z_value = processedValues[55].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                },new Taglist
                {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[56].MainValue.ToString(),
                        y_value = "0", // 将Y轴的值固定为0
                        z_value = processedValues[57].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                },new Taglist
                {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[58].MainValue.ToString(),
                        y_value = "0", // 将Y轴的值固定为0
                        z_value = processedValues[59].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                },new Taglist
                {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[61].MainValue.ToString(),
                        y_value = "0", // 将Y轴的值固定为0
                        z_value = processedValues[62].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                },new Taglist
                {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[63].MainValue.ToString(),
                        y_value = "0", // 将Y轴的值固定为0
                        z_value = processedValues[64].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                },new Taglist
                {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[65].MainValue.ToString(),
                        y_value = "0", // 将Y轴的值固定为0
                        z_value = processedValues[66].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                },new Taglist
                {
                    device_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    collections_items = new Collection
                    {
                        robot_status = "1",
                        x_value = processedValues[67].MainValue.ToString(),
                        y_value = "0", // 将Y轴的值固定为0
                        z_value = processedValues[68].MainValue.ToString(),
                        time_span = "2.5",
                        hand_status = "1"
                    }
                }
                }
            };

            return lRobot;
        }

        // 添加辅助方法来转换数据类型
        private static List<short> ConvertToShortList(object[] data)
        {
            // Convert.ToInt16 rounds fractional inputs to the nearest integer, with halves going
            // to even, so 2.5 becomes 2 and 3.5 becomes 4. It turns a null element into 0 and
            // throws OverflowException outside -32768 to 32767.
            return data.Select(x => Convert.ToInt16(x)).ToList();
        }

        /// <summary>
        /// Convert.ToSingle turns a null element into 0 and narrows double inputs to float
        /// precision.
        /// </summary>
        private static List<float> ConvertToFloatList(object[] data)
        {
            return data.Select(x => Convert.ToSingle(x)).ToList();
        }

        /// <summary>
        /// Scales a number by 1000 and rounds it to a boxed int, so 2.3456 becomes 2346. Math.Round
        /// here sends exact halves to the even neighbour: 0.0025m scales to 2.5 and gives 2, while
        /// 0.0035m scales to 3.5 and gives 4.
        /// </summary>
        private static object ConvertToIntegerWithThreeDecimals(object value)
        {
            try
            {
                // A null input gives 0, the same result as a failed conversion.
                if (value == null) return 0;

                // 处理不同类型的数值
                if (value is float floatValue)
                {
                    return (int)Math.Round(floatValue * 1000f);
                }
                else if (value is double doubleValue)
                {
                    return (int)Math.Round(doubleValue * 1000d);
                }
                else if (value is decimal decimalValue)
                {
                    // For decimal, the (int) cast throws OverflowException when the scaled value
                    // is outside int range, and the catch turns that into 0; for example, 3000000m
                    // scales to 3,000,000,000 and yields 0.
                    return (int)Math.Round(decimalValue * 1000m);
                }

                // 如果是其他类型，尝试转换为 float
                float convertedValue = Convert.ToSingle(value);
                // Types other than the three above go through Convert.ToSingle first. A string is
                // parsed with the current culture, and a non-numeric one throws FormatException,
                // which the catch turns into 0.
                return (int)Math.Round(convertedValue * 1000f);
            }
            catch (Exception ex)
            {
                // Any failure returns 0, so the result looks the same as a null input or a true
                // zero reading.
                Logger.WriteError($"转换值到整数时出错: {ex.Message}, 值: {value}");
                return 0;
            }
        }
    }
}
