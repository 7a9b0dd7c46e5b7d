/*
 * Reads raw bytes through an OmronFinsNet client and manages its connection. PLCWrapper owns the
 * client: ConnectAsync opens it and, on success, creates a PLCDataReader on it. ReadDataAsync
 * turns a PLCDataReadRequest into a PLCDataResult that carries either the bytes or an error
 * message. PLCDataReader also holds parsers from bytes to short or float values, and ConvertHelper
 * swaps byte pairs.
 */
using PLCCommunication;
using PLCCommunication.PLCType.Omron;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace WindowsService1
{
    // PLCDataReadRequest.cs
    public class PLCDataReadRequest
    {
        public string StartAddress { get; set; }
        public ushort Length { get; set; }
        public string StorageName { get; set; }
        public PLCDataType DataType { get; set; }
    }

    // PLCDataResult.cs
    public class PLCDataResult
    {
        public string StorageName { get; set; }
        public PLCDataType DataType { get; set; }
        /// <summary>
        /// Set only on success; it stays null whenever IsSuccess is false.
        /// </summary>
        public byte[] Data { get; set; }
        public bool IsSuccess { get; set; }
        public string ErrorMessage { get; set; }
    }

    // PLCDataReader.cs
    public class PLCDataReader
    {
        private readonly OmronFinsNet _plc;

        public PLCDataReader(OmronFinsNet plc)
        {
            _plc = plc ?? throw new ArgumentNullException(nameof(plc));
        }

        /// <summary>
        /// Failures come back as results, not exceptions. A false IsSuccess, empty Content or an
        /// exception from the client each yield IsSuccess false, and in the exception case the
        /// exception's message is returned.
        /// </summary>
        public async Task<PLCDataResult> ReadDataAsync(PLCDataReadRequest request)
        {
            try
            {
                var data = await _plc.ReadAsync(request.StartAddress, request.Length);

                // A successful read with no bytes still counts as a failure, so a successful
                // result always carries at least one byte.
                if (data.IsSuccess && data.Content.Length > 0)
                {
                    Logger.WriteInfo($"成功读取PLC数据，起始地址：{request.StartAddress}，长度：{request.Length}，类型：{request.DataType}");

                    return new PLCDataResult
                    {
                        StorageName = request.StorageName,
                        DataType = request.DataType,
                        Data = data.Content,
                        IsSuccess = true
                    };
                }
                else
                {
                    Logger.WriteInfo($"读取PLC数据失败，起始地址：{request.StartAddress}，长度：{request.Length}，类型：{request.DataType}");

                    return new PLCDataResult
                    {
                        StorageName = request.StorageName,
                        DataType = request.DataType,
                        IsSuccess = false,
                        ErrorMessage = "读取PLC数据失败"
                    };
                }
            }
            catch (Exception ex)
            {
                Logger.WriteError($"读取PLC数据时发生错误：{ex.Message}");

                return new PLCDataResult
                {
                    StorageName = request.StorageName,
                    DataType = request.DataType,
                    IsSuccess = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Only Short and Float are handled; any other type throws ArgumentException.
        /// </summary>
        private object[] ParseData(byte[] content, PLCDataType dataType)
        {
            switch (dataType)
            {
                case PLCDataType.Short:
                    return ParseShortData(content);

                case PLCDataType.Float:
                    return ParseFloatData(content);

                default:
                    throw new ArgumentException($"不支持的数据类型：{dataType}");
            }
        }

        private object[] ParseShortData(byte[] content)
        {
            // Uses two bytes per short and ignores an odd trailing byte, so 5 bytes give 2 values.
            int shortCount = content.Length / 2;
            return Enumerable.Range(0, shortCount)
                .Select(i => (object)JinYuan.DataConvertLib.ShortLib.GetShortFromByteArray(content, i * 2,
                    JinYuan.DataConvertLib.DataFormat.ABCD))
                .ToArray();
        }

        private object[] ParseFloatData(byte[] content)
        {
            // Uses four bytes per float, so 10 bytes give 2 values and the last 2 bytes are
            // ignored. This parser uses the CDAB format, while the short parser uses ABCD.
            int floatCount = content.Length / 4;
            return Enumerable.Range(0, floatCount)
                .Select(i => (object)JinYuan.DataConvertLib.FloatLib.GetFloatFromByteArray(content, i * 4,
                    JinYuan.DataConvertLib.DataFormat.CDAB))
                .ToArray();
        }
    }

   

    // ConvertHelper.cs
    public static class ConvertHelper
    {
        /// <summary>
        /// 交换每两个字节的顺序
        /// </summary>
        /// <param name="Arrbyte">需转换的PLC数据</param>
        /// <returns></returns>
        public static byte[] ByteReverse(this byte[] Arrbyte)
        {
            // Groups bytes by index / 2 and writes each pair in reverse, so {0x12, 0x34, 0x56,
            // 0x78} becomes {0x34, 0x12, 0x78, 0x56}. With an odd length the last group holds one
            // byte, which is written twice: {1, 2, 3} becomes {2, 1, 3, 3}.
            return Arrbyte.Select((x, i) => new { x, i }).GroupBy(x => x.i / 2).SelectMany(x => new byte[] { x.Last().x, x.First().x }).ToArray();
        }
    }

    // PLCWrapper.cs
    public class PLCWrapper
    {
        private OmronFinsNet _plc;
        /// <summary>
        /// Only a successful ConnectAsync sets this flag to true. Only Disconnect or an
        /// unsuccessful ConnectAsync set it to false, and ReconnectAsync and IsConnected trust it
        /// as it stands.
        /// </summary>
        public bool _plcIsConnected;
        private readonly string _ipAddress;
        private readonly int _port;
        private readonly int _maxReconnectAttempts;
        private readonly int _reconnectDelay;
        /// <summary>
        /// Replaced on each successful ConnectAsync and null until the first success.
        /// </summary>
        public PLCDataReader _dataReader;


        public PLCWrapper(string ipAddress, int port, int maxReconnectAttempts = 3, int reconnectDelay = 5000)
        {
            _ipAddress = ipAddress;
            _port = port;
            _maxReconnectAttempts = maxReconnectAttempts;
            _reconnectDelay = reconnectDelay;
        }

        public async Task<bool> ConnectAsync()
        {
            try
            {
                // Each call builds a fresh client that replaces the previous one.
                _plc = new OmronFinsNet
                {
                    IpAddress = _ipAddress,
                    Port = _port
                };

                // ConnectServer is synchronous, so Task.Run moves it to the thread pool and the
                // caller's thread is not blocked while it waits.
                var connectResult = await Task.Run(() => _plc.ConnectServer());
                _plcIsConnected = connectResult.IsSuccess;

                if (_plcIsConnected)
                {
                    // The flag must be set before this line, because GetPLCClient throws
                    // InvalidOperationException while the flag is false.
                    _dataReader = new PLCDataReader(GetPLCClient());
                    Logger.WriteInfo("PLC连接成功");
                }
                else
                {
                    Logger.WriteInfo("PLC连接失败");
                }

                return _plcIsConnected;
            }
            catch (Exception ex)
            {
                Logger.WriteError($"PLC连接失败: {ex.Message}");
                return false;
            }
        }

        public void Disconnect()
        {
            if (_plcIsConnected)
            {
                _plc.ConnectClose();
                _plcIsConnected = false;
                Logger.WriteInfo("与PLC断开连接");
            }
        }

        public OmronFinsNet GetPLCClient()
        {
            if (!_plcIsConnected || _plc == null)
            {
                throw new InvalidOperationException("PLC 未连接或未初始化。请先调用 ConnectAsync()。");
            }
            return _plc;
        }

        public async Task<bool> ReconnectAsync()
        {
            if (_plcIsConnected)
            {
                Logger.WriteInfo("PLC已连接，无需重连");
                return true;
            }

            // With the defaults there are three attempts and at most two 5000 ms waits, since no
            // wait follows the last attempt. A maximum of 0 or less skips the loop and returns
            // false.
            for (int attempt = 1; attempt <= _maxReconnectAttempts; attempt++)
            {
                Logger.WriteInfo($"尝试重新连接PLC，第 {attempt} 次尝试");

                if (await ConnectAsync())
                {
                    Logger.WriteInfo("PLC重新连接成功");
                    return true;
                }

                if (attempt < _maxReconnectAttempts)
                {
                    await Task.Delay(_reconnectDelay);
                }
            }

            Logger.WriteError($"PLC重新连接失败，已尝试 {_maxReconnectAttempts} 次");
            return false;
        }

        public bool IsConnected()
        {
            return _plcIsConnected;
        }
    }
}
