/*
 * Drives an i.MX6ULL in serial download mode through either a serial port or a USB HID device, and
 * only one is held at a time because both OpenDevice overloads dispose the previous one first.
 * Each operation sends a command and any payload, then reads a 4-byte HAB word followed by a
 * 4-byte status or the requested data, in that order. Replies from both transports are shaped so
 * the HABSecurity and SDPResponseData parsers see a leading report byte. WriteAndRunImx chains
 * these into a sequence: write the DCD, write the image, skip the DCD, then jump.
 */
using IMX6ULLTfBuilder.Sdp;
using System.IO;
using System.IO.Ports;
using WindowsAPI;
using static IMX6ULLTfBuilder.Sdp.SDPCommend;

namespace IMX6ULLTfBuilder
{
    /// <summary>
    /// 通过串口或USB HID，用Serial Download Protocol操作串行下载模式下的IMX6ULL
    /// </summary>
    public class IMX6SerialIO : IDisposable
    {
        /// <summary>
        /// DCD临时写入的空闲OCRAM地址
        /// </summary>
        public const uint DCDTempAddr = 0x00910000;

        private SerialPort? port;

        private HIDDeviceAsyncIO? hid;

        /// <summary>
        /// 设备是否已经打开
        /// </summary>
        public bool IsOpened => port?.IsOpen == true || hid != null;

        public IMX6SerialIO(string portName)
        {
            OpenDevice(portName);
        }

        public IMX6SerialIO(HIDDeviceInfo info)
        {
            OpenDevice(info);
        }

        /// <summary>
        /// 打开串口，115200 8N1
        /// </summary>
        /// <param name="portName"></param>
        public void OpenDevice(string portName)
        {
            // Disposing first means that opening a port after a HID device, or the reverse, leaves
            // only the new device set.
            Dispose();
            port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One)
            {
                ReadTimeout = 3000,
                WriteTimeout = 3000
            };
            port.Open();
        }

        /// <summary>
        /// 打开HID设备
        /// </summary>
        /// <param name="info"></param>
        public void OpenDevice(HIDDeviceInfo info)
        {
            Dispose();
            hid = new HIDDeviceAsyncIO(info);
        }

        public void Dispose()
        {
            port?.Dispose();
            port = null;
            hid?.Dispose();
            hid = null;
        }

        /// <summary>
        /// 发送命令：串口只发16字节，HID发report1
        /// </summary>
        private void SendCommend(SDPCommend cmd)
        {
            // HID takes precedence: when hid is set the port is never touched, and otherwise port
            // is expected to be non-null.
            if (hid != null)
            {
                hid.WriteReport(cmd);
            }
            else
            {
                // The serial path sends bytes 1 to 16 of SourceData and leaves out byte 0.
                port!.Write(cmd.SourceData, 1, 16);
            }
        }

        /// <summary>
        /// 发送数据：串口直接发，HID按1024字节分包发report2
        /// </summary>
        private void SendData(byte[] data, Action<float>? progress)
        {
            // Both transports send in chunks of CommendDataPakeSize, so progress is reported once
            // per chunk; for example, 2500 bytes with 1024-byte chunks report about 41, 82 and 100
            // percent.
            for (int i = 0; i < data.Length; i += SDPCommendData.CommendDataPakeSize)
            {
                int len = Math.Min(SDPCommendData.CommendDataPakeSize, data.Length - i);
                if (hid != null)
                {
                    hid.WriteReport(new SDPCommendData(data[i..(i + len)]));
                }
                else
                {
                    port!.Write(data, i, len);
                }
                progress?.Invoke((i + len) * 100.0f / data.Length);
            }
        }

        /// <summary>
        /// 读取len字节：串口直接读，HID读report(3为HAB，4为状态或数据)
        /// </summary>
        private byte[] ReadData(int len)
        {
            if (hid == null)
            {
                return port!.ReadBytes(len);
            }
            byte[] buf = new byte[len];
            // Each HID report contributes its bytes after the first, and only as many as are still
            // needed, so surplus bytes in the last report are dropped.
            for (int n = 0; n < len;)
            {
                byte[] rpt = hid.ReadReport();
                int c = Math.Min(rpt.Length - 1, len - n);
                Array.Copy(rpt, 1, buf, n, c);
                n += c;
            }
            return buf;
        }

        private HABSecurity ReadHAB()
        {
            // Prepending 3 here, and 4 in ReadStatue, gives the parsers a leading report byte on
            // both transports, since ReadData strips that byte from HID reports and serial replies
            // never include it.
            return new HABSecurity(new byte[] { 3 }.Concat(ReadData(4)).ToArray());
        }

        private SDPResponseData ReadStatue()
        {
            return new SDPResponseData(new byte[] { 4 }.Concat(ReadData(4)).ToArray());
        }

        /// <summary>
        /// 读取错误状态
        /// </summary>
        /// <returns></returns>
        public int GetErrStatue()
        {
            // The HAB word must be read even though it is discarded, otherwise the status read
            // would return it instead.
            SendCommend(CreateErrorStatue());
            ReadHAB();
            return ReadStatue().ResponseStatue;
        }

        /// <summary>
        /// 写入DCD表并由ROM执行
        /// </summary>
        /// <param name="addr">DCD临时存放地址</param>
        /// <param name="dcd">DCD表</param>
        /// <returns></returns>
        public bool WriteDCD(uint addr, byte[] dcd)
        {
            // The command announces the DCD length, so the data sent next must be exactly
            // dcd.Length bytes.
            SendCommend(CreateDCDWrite(addr, (uint)dcd.Length));
            SendData(dcd, null);
            ReadHAB();
            var res = ReadStatue();
            // ROM对DCD_WRITE与WRITE_REGISTER一样回应0x128A8A12
            return res.IsWriteDCDComplete || res.IsWriteRegComplete;
        }

        /// <summary>
        /// 写入文件
        /// </summary>
        /// <param name="addr"></param>
        /// <param name="file"></param>
        /// <param name="progress">进度0-100</param>
        /// <returns></returns>
        public bool WriteFile(uint addr, string file, Action<float> progress)
        {
            // The whole file is loaded into memory, and its length goes into the command.
            byte[] data = File.ReadAllBytes(file);
            SendCommend(CreateWriteFile(addr, (uint)data.Length));
            SendData(data, progress);
            ReadHAB();
            return ReadStatue().IsWriteFileComplete;
        }

        /// <summary>
        /// 读寄存器
        /// </summary>
        /// <param name="addr"></param>
        /// <param name="len">字节数</param>
        /// <param name="fmt"></param>
        /// <returns></returns>
        public byte[] ReadReg(uint addr, int len, AccessFormat fmt)
        {
            SendCommend(CreateReadReg(addr, fmt, (uint)len));
            // Register data follows the HAB word directly, and no status word is read here.
            ReadHAB();
            return ReadData(len);
        }

        /// <summary>
        /// 写寄存器
        /// </summary>
        /// <param name="addr"></param>
        /// <param name="len"></param>
        /// <param name="value"></param>
        /// <param name="fmt"></param>
        /// <returns></returns>
        public bool WriteReg(uint addr, int len, uint value, AccessFormat fmt)
        {
            SendCommend(CreateWriteReg(addr, fmt, (uint)len, value));
            ReadHAB();
            return ReadStatue().IsWriteRegComplete;
        }

        /// <summary>
        /// 跳转到IVT所在地址执行
        /// </summary>
        /// <param name="addr"></param>
        /// <returns>跳转成功时为HAB模式，失败时为错误状态</returns>
        public int JumpTo(uint addr)
        {
            SendCommend(CreateJumpAddress(addr));
            var hab = ReadHAB();
            // 跳转成功后ROM不再回应，只有失败时才有错误状态
            int timeout = hid?.ReadTimeout ?? port!.ReadTimeout;
            try
            {
                if (hid != null)
                {
                    hid.ReadTimeout = 500;
                }
                else
                {
                    port!.ReadTimeout = 500;
                }
                // If a status arrives, the jump failed and that status is returned; on a timeout
                // there was no reply, so the HAB word is returned instead.
                return ReadStatue().ResponseStatue;
            }
            catch (TimeoutException)
            {
                return hab.ResponseStatue;
            }
            finally
            {
                if (hid != null)
                {
                    hid.ReadTimeout = timeout;
                }
                else if (port != null)
                {
                    port.ReadTimeout = timeout;
                }
            }
        }

        /// <summary>
        /// 跳转时跳过DCD
        /// </summary>
        /// <returns></returns>
        public bool SkipDCD()
        {
            SendCommend(CreateSkipDCD());
            ReadHAB();
            return ReadStatue().IsSkipDCDComplete;
        }

        /// <summary>
        /// 写入DCD设置好DDR，再写入imx文件并跳转执行
        /// </summary>
        /// <param name="dcdFile"></param>
        /// <param name="imxFile"></param>
        /// <param name="selfAddr">IVT的地址</param>
        /// <param name="progress"></param>
        /// <exception cref="Exception"></exception>
        public void WriteAndRunImx(string dcdFile, string imxFile, uint selfAddr, Action<float> progress)
        {
            using var ms = new MemoryStream();
            using (var fs = File.OpenRead(dcdFile))
            {
                // The DCD file is parsed and re-serialized, so only the bytes that IMXDCDCmdArray
                // produces are sent.
                new IMXDCDCmdArray(fs).WriteTo(ms);
            }
            // Each step throws on failure, so no later step runs after an earlier one has failed.
            if (!WriteDCD(DCDTempAddr, ms.ToArray()))
            {
                throw new Exception("写入DCD失败");
            }
            if (!WriteFile(selfAddr, imxFile, progress))
            {
                throw new Exception("写入镜像失败");
            }
            // Skipping the DCD keeps the ROM from running one again at the jump, because the table
            // has already been executed from DCDTempAddr.
            if (!SkipDCD())
            {
                throw new Exception("设置跳过DCD失败");
            }
            int ret = JumpTo(selfAddr);
            // 跳转成功时返回的是HAB模式（开放或关闭）
            if (ret != 0x56787856 && ret != 0x12343412)
            {
                throw new Exception($"跳转执行失败:{ret:X08}");
            }
        }
    }
}
