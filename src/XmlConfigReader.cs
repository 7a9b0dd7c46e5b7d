/*
 * Parses device configuration XML once, at construction, into a three-level dictionary keyed by
 * main device, sub-device and type name, holding each Type element's text. Both constructors feed
 * the same parser. After that, lookups go through TryGetValue, the whole map through GetAllData,
 * or a console dump through PrintStructure. No member rebuilds the map after construction.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace WindowsService1
{
    public class XmlConfigReader
    {
        // 存储结构：Main -> Sub -> Type -> Value
        private Dictionary<string, Dictionary<string, Dictionary<string, string>>> deviceData;

        // 构造函数1：接收XML内容字符串
        public XmlConfigReader(string xmlContent)
        {
            XDocument doc = XDocument.Parse(xmlContent);
            deviceData = ReadXmlToNestedDictionary(doc);
        }

        // 构造函数2：接收已加载的XDocument对象
        public XmlConfigReader(XDocument doc)
        {
            deviceData = ReadXmlToNestedDictionary(doc);
        }

        // 读取XML并转为嵌套字典
        private Dictionary<string, Dictionary<string, Dictionary<string, string>>> ReadXmlToNestedDictionary(XDocument doc)
        {
            var nestedDict = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();

            // 获取根元素（Device）
            XElement root = doc.Root.Element("Device");

            // 获取主设备名称
            string mainDeviceName = root.Attribute("name").Value;
            nestedDict[mainDeviceName] = new Dictionary<string, Dictionary<string, string>>();

            // 遍历所有子设备（Sub Device）
            foreach (XElement subDevice in root.Elements("Device"))
            {
                string subDeviceName = subDevice.Attribute("name").Value;
                // Assignment is used rather than Add, so a repeated sub-device name replaces the
                // earlier entry with a fresh dictionary and discards its types.
                nestedDict[mainDeviceName][subDeviceName] = new Dictionary<string, string>();

                // 遍历子设备下的所有类型（Type）
                foreach (XElement type in subDevice.Elements("Type"))
                {
                    string typeName = type.Attribute("name").Value;
                    // XElement.Value concatenates all descendant text into a raw string for the
                    // caller to parse. A repeated type name keeps the last value.
                    string typeValue = type.Value;
                    nestedDict[mainDeviceName][subDeviceName][typeName] = typeValue;
                }
            }

            return nestedDict;
        }

        // 打印数据结构（调试用）
        public void PrintStructure()
        {
            foreach (var mainDevice in deviceData)
            {
                Console.WriteLine($"Main Device: {mainDevice.Key}");
                foreach (var subDevice in mainDevice.Value)
                {
                    Console.WriteLine($"  Sub Device: {subDevice.Key}");
                    foreach (var type in subDevice.Value)
                    {
                        Console.WriteLine($"    Type: {type.Key}, Value: {type.Value}");
                    }
                }
            }
        }

        // 按需读取指定值（示例：获取Drill_Device_L1的BitNumber）
        public bool TryGetValue(string mainDeviceName, string subDeviceName, string typeName, out string value)
        {
            value = null;
            // The lookup stops at the first missing level and value stays null. Keys are matched
            // with the dictionaries' default case-sensitive string comparison.
            return deviceData.TryGetValue(mainDeviceName, out var subDevices) &&
                   subDevices.TryGetValue(subDeviceName, out var types) &&
                   types.TryGetValue(typeName, out value);
        }

        public Dictionary<string, Dictionary<string, Dictionary<string, string>>> GetAllData()
        {
            // Returns the internal dictionary itself, so changes made by the caller show up in
            // later TryGetValue calls.
            return deviceData;
        }
    }






}
