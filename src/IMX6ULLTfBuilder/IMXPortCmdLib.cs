/*
 * Drives a board over a serial port with a framed request/reply protocol. Each request is 0x23, a
 * one-byte length, that many command bytes and an optional raw payload; each reply is a two-byte
 * big-endian length followed by that many bytes. The command helpers pack their arguments high
 * byte first into an array that starts with an ImxCommend value and pass it to GetCmdResult, which
 * uses ReadBytes to block until whole fields arrive. SetListen switches the port to push mode,
 * where a DataReceived handler reads the same length-prefixed frames; while it is active, the
 * shared IsListing flag makes GetCmdResult refuse requests.
 */
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System;
using System.Linq;
using System.Text;

namespace IMX6ULLTfBuilder
{
    /// <summary>
    /// 串口命令处理类库
    /// </summary>
    static class IMXPortCmdLib
    {
        #region 内置类型
        /// <summary>
        /// Values start at 0x01 and each later member is one higher, so fullrect is 0x04 and
        /// sdwrite is 0x0F; the value travels as the first command byte.
        /// </summary>
        public enum ImxCommend : byte
        {
            drawbitmap = 0x01,
            printstring,
            setbackled,
            fullrect,
            touchoutscreen,         //触摸屏数据是否输出到PC方
            touchoutpc,             //触摸屏数据是否同时也输出到PC方
            touchcolor,             //手指在屏幕上划过时的颜色
            pcmsetsamprote,         //设置pcm采样率
            pcmplaydata,            //播放PCM数据
            pcmplaystop,            //停止正在播放的PCM数据
            emmcread,               //读内存块
            emmcwrite,              //写内存块
            sdin,                   //SD卡是否插入
            sdread,                 //SD卡读块
            sdwrite                 //写入块
        }
        /// <summary>
        /// 指令中对Bitmap对象的操作
        /// </summary>
        public enum ImxBitmapMethod : byte
        {
            directSet = 0x00,       //覆盖目标颜色
            alphaSet = 0x01,        //透明度混合运算的值
        }
        #endregion

        #region 发送指令，本机发送命令开头的字节一定是 0x23
        /// <summary>
        /// 在指定坐标位置绘制矩形块
        /// </summary>
        /// <param name="port"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="w"></param>
        /// <param name="h"></param>
        /// <param name="method"></param>
        /// <param name="color"></param>
        /// <returns></returns>
        public static bool FullRect(this SerialPort port, int x, int y, int w, int h, ImxBitmapMethod method, int color)
        {
            // The 14-byte layout is: command, method, then x, y, w and h as 16-bit big-endian
            // values, then color as 32 bits.
            byte[] bytes = new byte[14];
            bytes[0] = (byte)ImxCommend.fullrect;
            bytes[1] = (byte)method;
            // Only the low 16 bits of each coordinate are sent; x = 300 becomes 0x01, 0x2C.
            bytes[2] = (byte)((x >> 8) & 0xff);
            bytes[3] = (byte)(x & 0xff);
            bytes[4] = (byte)((y >> 8) & 0xff);
            bytes[5] = (byte)(y & 0xff);
            bytes[6] = (byte)((w >> 8) & 0xff);
            bytes[7] = (byte)(w & 0xff);
            bytes[8] = (byte)((h >> 8) & 0xff);
            bytes[9] = (byte)(h & 0xff);
            // Color goes high byte first, so 0xFF00FF00 is sent as FF 00 FF 00.
            bytes[10] = (byte)((color >> 24) & 0xff);
            bytes[11] = (byte)((color >> 16) & 0xff);
            bytes[12] = (byte)((color >> 8) & 0xff);
            bytes[13] = (byte)(color & 0xff);
            // Success means the board replied with an empty payload; any returned bytes count as
            // failure.
            return GetCmdResult(port, bytes, Array.Empty<byte>()).Length == 0;
        }



        /// <summary>
        /// 设置LCD背灯状态
        /// </summary>
        /// <param name="port"></param>
        /// <param name="islight"></param>
        /// <returns></returns>
        public static bool SetLCDBackLedStatue(this SerialPort port, bool islight)
        {
            // With islight true, the full frame on the wire is 23 02 03 01.
            byte[] outbs = new byte[] { (byte)ImxCommend.setbackled, (byte)(islight ? 1 : 0) };
            var res = GetCmdResult(port, outbs, Array.Empty<byte>());
            return res.Length == 0;
        }

        /// <summary>
        /// 打印字符串
        /// </summary>
        /// <param name="port"></param>
        /// <param name="str"></param>
        /// <param name="color"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static bool PrintString(this SerialPort port, string str, int color)
        {
            var strbuf=Encoding.ASCII.GetBytes(str);
            // The limit keeps the 5-byte header plus the text under the 256 that the one-byte
            // length allows: 5 + 249 = 254. Characters outside ASCII are encoded as '?'.
            if(strbuf.Length>=250)
            {
                throw new ArgumentException("要打印的字符串太长");
            }
            byte[] headbuf = new byte[5];
            headbuf[0]=(byte)ImxCommend.printstring;
            headbuf[1]=(byte)((color>>24)&0xFF);
            headbuf[2]=(byte)((color>>16)&0xFF);
            headbuf[3]=(byte)((color>>8)&0xFF);
            headbuf[4]=(byte)((color>>0)&0xFF);

            var buf=headbuf.Concat(strbuf).ToArray();
            var res = GetCmdResult(port, buf, Array.Empty<byte>());
            return res.Length==0;
        }

        /// <summary>
        /// 绘制一副位图
        /// </summary>
        /// <param name="port"></param>
        /// <param name="offect"></param>
        /// <param name="colors"></param>
        /// <param name="method"></param>
        /// <returns></returns>
        public static bool DrawBitmap(this SerialPort port, int offect,Color[] colors, ImxBitmapMethod method)
        {
            // Each pixel takes 4 bytes in B, G, R, A order.
            byte[] binarybuf=new byte[colors.Length*4];
            for (int i = 0; i < colors.Length; i++)
            {
                binarybuf[i*4+0]=colors[i].B;
                binarybuf[i*4+1]=colors[i].G;
                binarybuf[i*4+2]=colors[i].R;
                binarybuf[i*4+3]=colors[i].A;
            }
            byte[] paramsbuf = new byte[8];
            paramsbuf[0] = (byte)ImxCommend.drawbitmap;
            paramsbuf[1]=(byte)method;
            // The offset is sent as 24 bits big-endian, and any higher bits are dropped.
            paramsbuf[2]=(byte)((offect>>16)&0xff);
            paramsbuf[3]=(byte)((offect>>8)&0xff);
            paramsbuf[4]=(byte)((offect>>0)&0xff);

            // The byte count of the pixel data is also 24-bit; 100 colors give 400 bytes, sent as
            // 00 01 90.
            paramsbuf[5]=(byte)((binarybuf.Length>>16)&0xff);
            paramsbuf[6]=(byte)((binarybuf.Length>>8)&0xff);
            paramsbuf[7]=(byte)((binarybuf.Length>>0)&0xff);
            // The pixels go as cmdparams after the 8-byte command and are not counted in the
            // one-byte length, so the pixel data may exceed 255 bytes.
            return GetCmdResult(port, paramsbuf, binarybuf).Length==0;
        }

        /// <summary>
        /// 核心函数，用于生成命令并返回数据
        /// </summary>
        /// <param name="port"></param>
        /// <param name="cmdcontent"></param>
        /// <param name="cmdparams"></param>
        /// <returns></returns>
        /// <exception cref="IOException"></exception>
        /// <exception cref="ArgumentException"></exception>
        public static byte[] GetCmdResult(this SerialPort port,byte[] cmdcontent,byte[] cmdparams)
        {
            // Requests are refused while a listener is attached, because its DataReceived handler
            // would consume the reply bytes.
            if(IsListing)
            {
                throw new IOException("先关闭虚拟控制台再操作！");
            }
            if(!port.IsOpen)
            {
                throw new IOException("没有打开串口");
            }
            // The command must fit the single length byte; extra payload goes in cmdparams
            // instead.
            if(cmdcontent.Length>=0x100)
            {
                throw new ArgumentException("命令太长！");
            }
            byte[] header = new byte[2];
            header[0] = 0x23;
            header[1] = (byte)cmdcontent.Length;
            // Drops stale input so that the next two bytes read belong to this reply's header.
            port.ReadExisting();//清空缓冲区
            port.BaseStream.Flush();
            port.Write(header, 0, 2);
            port.Write(cmdcontent, 0, cmdcontent.Length);
            if (cmdparams.Length != 0)
            {
                port.Write(cmdparams, 0, cmdparams.Length);
            }
            byte[] tmp = ReadBytes(port, 2);
            // The reply length is big-endian; 0x01, 0x02 means 258 bytes follow.
            int resultlen = tmp[0] << 8 | tmp[1];
            // A zero length returns an empty array without reading, which most callers treat as
            // success.
            return ReadBytes(port, resultlen);
        }

        /// <summary>
        /// 读取指定数量的字节
        /// </summary>
        /// <param name="port"></param>
        /// <param name="length"></param>
        /// <param name="proc"></param>
        /// <returns></returns>
        public static byte[] ReadBytes(this SerialPort port, int length, Action<float>? proc = null)
        {
            // SerialPort.Read may return fewer bytes than asked for, so the loop keeps reading at
            // the current offset until the buffer is full.
            byte[] buf = new byte[length];
            int hasread = 0;
            proc?.Invoke(0);
            while (hasread < length)
            {
                hasread += port.Read(buf, hasread, length - hasread);
                // Progress is reported as a percentage; after 3 of 4 bytes it reports 75. For a
                // zero length, only the initial 0 is reported.
                proc?.Invoke(hasread * 100.0f / length);
            }
            return buf;
        }
        #endregion

        #region 处理触摸数据
        /// <summary>
        /// 定义描述触摸点的类
        /// </summary>
        public class TouchPoint
        {
            //内存数据 
            public readonly byte[] srcdata = new byte[StructSize];
            /// <summary>
            /// 状态，有按下或放开，未处理，请参考原始代码
            /// </summary>
            public int Statue => srcdata[0];
            /// <summary>
            /// X坐标值
            /// </summary>
            public int PointX => (srcdata[2] << 8) | srcdata[1];
            /// <summary>
            /// Y坐标值
            /// </summary>
            public int PointY => (srcdata[4] << 8) | srcdata[3];
            /// <summary>
            /// 建议渲染矩形宽度
            /// </summary>
            public int SizeW => srcdata[5];
            /// <summary>
            /// 建议渲染矩形高度
            /// </summary>
            public int SizeH => srcdata[6];
            /// <summary>
            /// The layout is: status byte, X at bytes 1-2 and Y at bytes 3-4 as little-endian
            /// (0x20, 0x01 gives 288), then width and height one byte each. Frames shorter than
            /// this are ignored by SetTouchOutToPC.
            /// </summary>
            public static int StructSize => 7;
        }
        /// <summary>
        /// Static, so one flag is shared by every port that uses these extensions.
        /// </summary>
        private static bool IsListing = false;
        /// <summary>
        /// The handler is kept so that a later SetListen(null) can unsubscribe it.
        /// </summary>
        private static SerialDataReceivedEventHandler? ListenHandler;
        /// <summary>
        /// 设置开启或者关闭高速监听数据——用于触摸数据
        /// </summary>
        /// <param name="port">必须已经打开的串口</param>
        /// <param name="act">指定要开启的监听值，为null则表示取消监听</param>
        /// <returns></returns>
        public static bool SetListen(this SerialPort port, Action<byte[]>? act)
        {
            // A null action turns listening off, drains pending input and detaches any stored
            // handler.
            if (act == null)
            {
                IsListing = false;
                port.ReadExisting();//清空缓冲区
                port.BaseStream.Flush();
                if (ListenHandler != null)
                {
                    port.DataReceived -= ListenHandler;
                    ListenHandler = null;
                }
                return true;
            }
            else if(IsListing)
            {
                // While already listening, the existing handler stays and the new action is not
                // used.
                return true;
            }

            // The flag is set before subscribing, so GetCmdResult rejects requests as soon as
            // frames may start arriving.
            IsListing = true;
            port.ReadExisting();//清空缓冲区
            port.BaseStream.Flush();
            ListenHandler = usedataing;
            port.DataReceived += ListenHandler;
            return true;
            // Runs on the serial port's event thread and reads one length-prefixed frame per
            // DataReceived event, blocking until that frame is complete.
            void usedataing(object? s, SerialDataReceivedEventArgs e)
            {
                try
                {
                    //数据可能分几次到达，长度头和数据都要读全
                    byte[] dslen = ReadBytes(port, 2);
                    int len = (dslen[0] << 8) | dslen[1];
                    byte[] datas = new byte[len];
                    // A zero-length frame reaches the action as an empty array.
                    if (len > 0)
                    {
                        datas = ReadBytes(port, len);
                    }
                    act?.Invoke(datas);
                }catch
                {
                    //代表串口已经被关闭
                    IsListing = false;
                    // Any read failure, such as the port closing, turns listening off and detaches
                    // this handler.
                    port.DataReceived-=usedataing;
                    ListenHandler = null;
                }
            }
        }

        /// <summary>
        /// 设置是否将触摸屏数据发送至屏幕
        /// </summary>
        /// <param name="port"></param>
        /// <param name="canOut"></param>
        /// <returns></returns>
        public static bool SetTouchOutToScreen(this SerialPort port,bool canOut)
        {
            byte[] bytes = new byte[]{(byte)ImxCommend.touchoutscreen,(byte)(canOut?1:0)};
            var res=GetCmdResult(port,bytes,Array.Empty<byte>());
            return res.Length==0;
        }

        /// <summary>
        /// 设置要接受触摸屏数据
        /// </summary>
        /// <param name="port"></param>
        /// <param name="canOut">是否开启接受数据</param>
        /// <param name="pointActive">收到数据后的回调，null则表示不开启</param>
        /// <returns></returns>
        public static bool SetTouchOutToPC(this SerialPort port, bool canOut, Action<TouchPoint>? pointActive)
        {
            byte[] bytes = new byte[] { (byte)ImxCommend.touchoutpc, (byte)(canOut ? 1 : 0) };
            //切换之前尝试关闭一次监听
            if (!canOut)
            {
                // When disabling, the listener is removed before the request; otherwise
                // GetCmdResult would throw and the reply could be consumed by the handler.
                port.SetListen(null);
            }
            var res = GetCmdResult(port, bytes, Array.Empty<byte>());
            if (canOut)//如果开启了开关
            {
                // When enabling, the listener is attached only after the reply has been read, for
                // the same reason.
                port.SetListen((byte[] buf) =>
                {
                    if (buf.Length < TouchPoint.StructSize)
                    {
                        return;
                    }
                    //解析命令
                    var pt = new TouchPoint();
                    // Only the first seven bytes are copied; any extra bytes in the frame are
                    // ignored.
                    Array.Copy(buf, pt.srcdata, TouchPoint.StructSize);
                    pointActive?.Invoke(pt);
                });
            }
            return res.Length == 0;
        }

        /// <summary>
        /// 设置当手指划过时的颜色
        /// </summary>
        /// <param name="port"></param>
        /// <param name="color"></param>
        /// <returns></returns>
        public static bool SetTouchColour(this SerialPort port, int color)
        {
            // Same 4-byte big-endian color packing as FullRect.
            byte[] bytes = new byte[5];
            bytes[0]=(byte)ImxCommend.touchcolor;
            bytes[1]=(byte)((color>>24)&0xff);
            bytes[2]=(byte)((color>>16)&0xff);
            bytes[3]=(byte)((color>>8)&0xff);
            bytes[4]=(byte)((color>>0)&0xff);
            return port.GetCmdResult(bytes,Array.Empty<byte>()).Length==0;
        }
        #endregion

        #region 操作音频
        public static bool PCMSetSampleRote(this SerialPort port,int sampRote,int bitsamp,int channels)
        {
            // The sample rate is sent as 32 bits big-endian, so 44100 becomes 00 00 AC 44; bitsamp
            // and channels are cut to one byte each.
            byte[] bytes = new byte[7] { (byte)ImxCommend.pcmsetsamprote, (byte)(sampRote >> 24), (byte)(sampRote >> 16), (byte)(sampRote >> 8), (byte)(sampRote >> 0), (byte)bitsamp, (byte)channels };
            return port.GetCmdResult(bytes,Array.Empty<byte>()).Length==0;
        }

        /// <summary>
        /// 向板子发送pcm数据
        /// </summary>
        /// <param name="port"></param>
        /// <param name="pcm">pcm数据 16位左右声道</param>
        /// <returns>返回目前正在播放模式</returns>
        /// <exception cref="Exception"></exception>
        public static int PCMPlayData(this SerialPort port,byte[]pcm)
        {
            // The cap keeps the command byte plus data at 251 bytes or fewer, within the one-byte
            // length.
            if(pcm.Length>250)
            {
                throw new Exception("数据太大了");
            }
            byte[] bytes = new byte[1] { (byte)ImxCommend.pcmplaydata};
            var ret=port.GetCmdResult(bytes.Concat(pcm).ToArray(), Array.Empty<byte>());
            if(ret.Length==0)//板子传来的数据为空时，代表板子此时还未打开音频
            {
                return 0;
            }
            // The first reply byte is the board's playback state; an empty reply maps to 0.
            return ret[0];
        }

        //将双通道 16位数据复制至一个通道 8位
        public static void CopySample(int ch,byte[] pbuf, int plen, int BitsPerSample, int Channels)
        {
            // sam is the number of bytes per sample (16 bits gives 2), and stpsize is the number
            // of bytes per frame across all channels.
            int sam = (BitsPerSample >> 3);
            int stpsize = sam*Channels;
            //双通道 每个数据采样 16位 2字节
            int samps=plen/stpsize;
            int[] outsmaples = new int[samps];
            for(int i=0;i<samps;i++)
            {
                // This is the start of channel ch in frame i; for 16-bit stereo with ch = 1 and i
                // = 3 it is 3*4 + 2 = 14.
                int begin=i*stpsize+ch*sam;
                // Sample bytes are assembled little-endian, one byte per step up to sam bytes.
                outsmaples[i]=pbuf[begin+0];
                if(sam>1)
                {
                    outsmaples[i]|=pbuf[begin+1]<<8;
                }
                if(sam>2)
                {
                    outsmaples[i]|=pbuf[begin+2]<<16;
                }
                if(sam>3)
                {
                    outsmaples[i]|=pbuf[begin+3]<<24;
                }
            }

        }

        /// <summary>
        /// 停止正在播放的PCM数据
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public static bool PCMStopPlay(this SerialPort port)
        {
            byte[] bytes = new byte[1] { (byte)ImxCommend.pcmplaystop, };
            return port.GetCmdResult(bytes,Array.Empty<byte>()).Length==0;
        }
        #endregion

        #region 操作EMMC内存
        /// <summary>
        /// 读emmc内存，最大可读250
        /// </summary>
        /// <param name="port"></param>
        /// <param name="offect"></param>
        /// <param name="blen"></param>
        /// <returns></returns>
        public static byte[] ReadEmmcBlock(this SerialPort port,uint offect,int blen)
        {
            // The 6-byte request holds the command, a 32-bit big-endian offset and a one-byte
            // count.
            byte[] bytes = new byte[6];
            bytes[0]=(byte)ImxCommend.emmcread;
            bytes[1]=(byte)((offect>>24) & 0xff);
            bytes[2]=(byte)((offect>>16) & 0xff);
            bytes[3]=(byte)((offect>>8) & 0xff);
            bytes[4]=(byte)((offect>>0) & 0xff);
            // Only the low byte of blen is sent, so 256 goes out as 0.
            bytes[5]=(byte)(blen & 0xff);
            // The reply payload is returned unchanged as the data read.
            return port.GetCmdResult(bytes,Array.Empty<byte>());
        }

        /// <summary>
        /// 写emmc内存
        /// </summary>
        /// <param name="port"></param>
        /// <param name="offect"></param>
        /// <param name="dts"></param>
        /// <returns></returns>
        public static bool WriteEmmcBlock(this SerialPort port,uint offect,byte[] dts)
        {
            byte[] bytes = new byte[6];
            bytes[0]=(byte)ImxCommend.emmcwrite;
            bytes[1]=(byte)((offect>>24) & 0xff);
            bytes[2]=(byte)((offect>>16) & 0xff);
            bytes[3]=(byte)((offect>>8) & 0xff);
            bytes[4]=(byte)((offect>>0) & 0xff);
            // The count is whole 512-byte units; 1536 bytes gives 3, while the full array is still
            // sent as the payload.
            bytes[5]=(byte)((dts.Length/512) & 0xff);
            return port.GetCmdResult(bytes, dts).Length==0;
        }

        /// <summary>
        /// true 代表SD卡已插入，false代表未插入SD卡
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public static bool IsSdIn(this SerialPort port)
        {
            byte[] bytes = new byte[] { (byte)ImxCommend.sdin };
            byte[] res = port.GetCmdResult(bytes,Array.Empty<byte>());
            // Returns true only for a reply that is exactly one byte with the value 1.
            return res.Length==1 && res[0]==1;
        }

        /// <summary>
        /// 读取SD卡数据,多少字节就写多少个扇区
        /// </summary>
        /// <param name="port"></param>
        /// <param name="offect"></param>
        /// <param name="blen"></param>
        /// <returns></returns>
        public static byte[] ReadSdBlock(this SerialPort port,uint offect,int blen)
        {
            byte[] bytes = new byte[6];
            bytes[0]=(byte)ImxCommend.sdread;
            bytes[1]=(byte)((offect>>24) & 0xff);
            bytes[2]=(byte)((offect>>16) & 0xff);
            bytes[3]=(byte)((offect>>8) & 0xff);
            bytes[4]=(byte)((offect>>0) & 0xff);
            // Same request layout as ReadEmmcBlock; only the low byte of blen is sent.
            bytes[5]=(byte)(blen & 0xff);
            return port.GetCmdResult(bytes, Array.Empty<byte>());
        }

        /// <summary>
        /// 写数据至SD卡的扇区，多少字节就写多少个扇区
        /// </summary>
        /// <param name="port"></param>
        /// <param name="offect"></param>
        /// <param name="dts"></param>
        /// <returns></returns>
        public static bool WriteSdBlock(this SerialPort port,uint offect,byte[] dts)
        {
            byte[] bytes= new byte[6];
            bytes[0]=(byte)ImxCommend.sdwrite;
            bytes[1]=(byte)((offect>>24) & 0xff);
            bytes[2]=(byte)((offect>>16) & 0xff);
            bytes[3]=(byte)((offect>>8) & 0xff);
            bytes[4]=(byte)((offect>>0) & 0xff);
            // The count is dts.Length / 512, so 1024 bytes gives 2; the whole array follows as raw
            // payload.
            bytes[5]=(byte)((dts.Length/512) & 0xff);
            return port.GetCmdResult(bytes, dts).Length==0;
        }
        #endregion
    }
}
