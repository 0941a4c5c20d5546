/*
 * Streams a GDSII file record by record as each call arrives, keeping only the open stream. A
 * GDSIIout block holds a GCHandle to that FileStream: BeginLib opens it, the structure and element
 * methods append through it, and EndLib closes it. A well-formed file therefore comes from
 * BeginLib, then BeginStructure, elements and EndStructure groups, then EndLib. Shape methods
 * build an interleaved x,y list, closed for polygons, and pass it to Polygon or PathElement. Every
 * element opens through Element and ends with ENDEL, and all output goes through Record.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TELLERA
{
    //GDSII写入器的状态，固定为192字节
    [StructLayout(LayoutKind.Sequential, Size = 192)]
    internal struct GDSIIout
    {
        //打开的FileStream的GCHandle，没有打开文件时为0
        public IntPtr file;
    }

    //GDSII写入器：每个函数把它的记录写进BeginLib打开的文件
    internal static unsafe class GDSIIWriter
    {
        //分配非托管内存
        public static void* @new(uint size)
        {
            return NativeMemory.Alloc(size);
        }

        //释放@new分配的内存
        public static void delete(void* memory)
        {
            NativeMemory.Free(memory);
        }

        //初始化整个GDSIIout结构体（尚未打开文件）
        public static GDSIIout* Init(GDSIIout* gdsOUT)
        {
            // Clears all 192 bytes, because memory from @new is not zeroed; afterwards file reads
            // as IntPtr.Zero. Returning the pointer lets Init be chained onto @new.
            NativeMemory.Clear(gdsOUT, (nuint)sizeof(GDSIIout));
            return gdsOUT;
        }

        //BeginLib：创建文件，写HEADER、BGNLIB、LIBNAME、UNITS
        public static void BeginLib(GDSIIout* gdsOUT, sbyte* fileName, double dbUnit, double dbUnitInMeter)
        {
            string path = Marshal.PtrToStringAnsi((IntPtr)fileName);
            // The struct lives outside the managed heap and cannot hold a reference, so a normal
            // GCHandle keeps the FileStream reachable until EndLib frees it. FileMode.Create
            // truncates any existing file.
            gdsOUT->file = GCHandle.ToIntPtr(GCHandle.Alloc(new FileStream(path, FileMode.Create, FileAccess.Write)));
            // The low byte of every record type is its data type. That is why 2-byte integer
            // records end in 02, 4-byte integer records in 03, reals in 05 and strings in 06.
            Int2(gdsOUT, 0x0002, 600);
            Dates(gdsOUT, 0x0102);
            Str(gdsOUT, 0x0206, Encoding.UTF8.GetBytes(System.IO.Path.GetFileNameWithoutExtension(path)));
            // Both reals go in one 16-byte record: the database unit in user units, then in
            // meters.
            Real8(gdsOUT, 0x0305, dbUnit, dbUnitInMeter);
        }

        //EndLib：写ENDLIB，然后关闭文件
        public static void EndLib(GDSIIout* gdsOUT)
        {
            // ENDLIB is written before the stream is disposed so it reaches the file. Zeroing file
            // afterwards returns the struct to its no-open-file state.
            Record(gdsOUT, 0x0400, default);
            GCHandle handle = GCHandle.FromIntPtr(gdsOUT->file);
            ((FileStream)handle.Target).Dispose();
            handle.Free();
            gdsOUT->file = IntPtr.Zero;
        }

        //BeginStructure：写BGNSTR、STRNAME
        public static void BeginStructure(GDSIIout* gdsOUT, sbyte* strName)
        {
            Dates(gdsOUT, 0x0502);
            Str(gdsOUT, 0x0606, strName);
        }

        //EndStructure：写ENDSTR
        public static void EndStructure(GDSIIout* gdsOUT)
        {
            Record(gdsOUT, 0x0700, default);
        }

        //Box：(x1,y1)到(x2,y2)的BOX元素
        public static void Box(GDSIIout* gdsOUT, int x1, int y1, int x2, int y2, short layer, short boxtype, short elflags, int plex)
        {
            Element(gdsOUT, 0x2D00, elflags, plex);
            Int2(gdsOUT, 0x0D02, layer);
            Int2(gdsOUT, 0x2E02, boxtype);
            // The five corners run (x1,y1),(x2,y1),(x2,y2),(x1,y2) and back to (x1,y1). Swapped
            // corners are written as given, only traversed the other way.
            Int4(gdsOUT, 0x1003, x1, y1, x2, y1, x2, y2, x1, y2, x1, y1);
            Record(gdsOUT, 0x1100, default);
        }

        //BoxWH：从(x,y)开始，宽w高h
        public static void BoxWH(GDSIIout* gdsOUT, int x, int y, int w, int h, short layer, short boxtype, short elflags, int plex)
        {
            Box(gdsOUT, x, y, x + w, y + h, layer, boxtype, elflags, plex);
        }

        //Square：以(x,y)为中心，边长side
        public static void Square(GDSIIout* gdsOUT, int x, int y, int side, short layer, short boxtype, short elflags, int plex)
        {
            // side / 2 truncates, so only an even side is centred exactly. Side 300 at x 500 spans
            // 350 to 650, while side 301 spans 350 to 651.
            BoxWH(gdsOUT, x - side / 2, y - side / 2, side, side, layer, boxtype, elflags, plex);
        }

        //Boundary：count个顶点，再回到第一个
        public static void Boundary(GDSIIout* gdsOUT, int* pointsX, int* pointsY, short count, short layer, short datatype, short elflags, int plex)
        {
            List<int> xy = Points(pointsX, pointsY, count);
            // Closing repeats the first x,y pair, so three points give four. The count > 0 guard
            // keeps GetRange from throwing on an empty list; that case writes an XY record with no
            // data.
            if (count > 0)
                xy.AddRange(xy.GetRange(0, 2));
            Polygon(gdsOUT, xy, layer, datatype, elflags, plex);
        }

        //Circle：segmentNum个圆上的点，再回到第一个（360°处的点就是第一个点）
        public static void Circle(GDSIIout* gdsOUT, int centerX, int centerY, int radius, short segmentNum, short layer, short datatype, short elflags, int plex)
        {
            // ArcPoints over 0..360 returns segmentNum+1 points, and the last one rounds back onto
            // the first, so the polygon is closed. Radius 100 with 4 segments gives
            // (100,0),(0,100),(-100,0),(0,-100),(100,0).
            Polygon(gdsOUT, ArcPoints(centerX, centerY, radius, 0, 360, segmentNum), layer, datatype, elflags, plex);
        }

        //Sector：圆心，startAng到endAng的segmentNum+1个点，再回到圆心
        public static void Sector(GDSIIout* gdsOUT, int centerX, int centerY, int radius, double startAng, double endAng, short segmentNum, short layer, short datatype, short elflags, int plex)
        {
            // The centre opens and closes the outline, giving segmentNum+4 points. Over 0..90 with
            // 2 segments at radius 100 the result is (0,0),(100,0),(71,71),(0,100),(0,0).
            List<int> xy = [centerX, centerY, .. ArcPoints(centerX, centerY, radius, startAng, endAng, segmentNum), centerX, centerY];
            Polygon(gdsOUT, xy, layer, datatype, elflags, plex);
        }

        //Arc：startAng到endAng的segmentNum+1个点组成的PATH
        public static void Arc(GDSIIout* gdsOUT, int centerX, int centerY, int radius, double startAng, double endAng, short segmentNum, int width, short layer, short datatype, short pathtype, short elflags, int plex)
        {
            PathElement(gdsOUT, ArcPoints(centerX, centerY, radius, startAng, endAng, segmentNum), width, layer, datatype, pathtype, elflags, plex);
        }

        //Path：count个顶点组成的PATH
        public static void Path(GDSIIout* gdsOUT, int* pointsX, int* pointsY, short count, int width, short layer, short datatype, short pathtype, short elflags, int plex)
        {
            PathElement(gdsOUT, Points(pointsX, pointsY, count), width, layer, datatype, pathtype, elflags, plex);
        }

        //Node：count个顶点组成的NODE
        public static void Node(GDSIIout* gdsOUT, int* pointsX, int* pointsY, short count, short layer, short nodeType, short elflags, int plex)
        {
            Element(gdsOUT, 0x1500, elflags, plex);
            Int2(gdsOUT, 0x0D02, layer);
            Int2(gdsOUT, 0x2A02, nodeType);
            Int4(gdsOUT, 0x1003, [.. Points(pointsX, pointsY, count)]);
            Record(gdsOUT, 0x1100, default);
        }

        //Sref：在(x,y)放置结构strName
        public static void Sref(GDSIIout* gdsOUT, sbyte* strName, int x, int y, short strans, double mag, double angle, short elflags, int plex)
        {
            Element(gdsOUT, 0x0A00, elflags, plex);
            Str(gdsOUT, 0x1206, strName);
            Transform(gdsOUT, strans, mag, angle);
            Int4(gdsOUT, 0x1003, x, y);
            Record(gdsOUT, 0x1100, default);
        }

        //Aref：col列row行的阵列，三个点为原点、列末端、行末端
        public static void Aref(GDSIIout* gdsOUT, sbyte* strName, int* pointsX, int* pointsY, short col, short row, short strans, double mag, double angle0, short elflags, int plex)
        {
            Element(gdsOUT, 0x0B00, elflags, plex);
            Str(gdsOUT, 0x1206, strName);
            Transform(gdsOUT, strans, mag, angle0);
            Int2(gdsOUT, 0x1302, col, row);
            Int4(gdsOUT, 0x1003, [.. Points(pointsX, pointsY, 3)]);
            Record(gdsOUT, 0x1100, default);
        }

        //Text：在(x,y)写文本msg
        public static void Text(GDSIIout* gdsOUT, int pointsX, int pointsY, sbyte* msg, short layer, short type, short presentation, short pathtype, int width, short strans, double mag, double angle, short elflags, int plex)
        {
            Element(gdsOUT, 0x0C00, elflags, plex);
            Int2(gdsOUT, 0x0D02, layer);
            Int2(gdsOUT, 0x1602, type);
            Int2(gdsOUT, 0x1701, presentation);
            Int2(gdsOUT, 0x2102, pathtype);
            Int4(gdsOUT, 0x0F03, width);
            Transform(gdsOUT, strans, mag, angle);
            Int4(gdsOUT, 0x1003, pointsX, pointsY);
            Str(gdsOUT, 0x1906, msg);
            Record(gdsOUT, 0x1100, default);
        }

        //写一条记录：2字节长度（含4字节记录头）、记录类型、数据类型，然后是数据
        private static void Record(GDSIIout* gdsOUT, int type, ReadOnlySpan<byte> data)
        {
            // Every record needs the stream that BeginLib stored. The length includes the 4-byte
            // header, so an ENDEL with no data is written as 00 04 11 00.
            var stream = (FileStream)GCHandle.FromIntPtr(gdsOUT->file).Target;
            Span<byte> head = stackalloc byte[4];
            BinaryPrimitives.WriteUInt16BigEndian(head, (ushort)(data.Length + 4));
            BinaryPrimitives.WriteUInt16BigEndian(head[2..], (ushort)type);
            stream.Write(head);
            stream.Write(data);
        }

        //2字节整数记录
        private static void Int2(GDSIIout* gdsOUT, int type, params short[] values)
        {
            var data = new byte[values.Length * 2];
            for (int i = 0; i < values.Length; i++)
                BinaryPrimitives.WriteInt16BigEndian(data.AsSpan(i * 2), values[i]);
            Record(gdsOUT, type, data);
        }

        //4字节整数记录
        private static void Int4(GDSIIout* gdsOUT, int type, params int[] values)
        {
            var data = new byte[values.Length * 4];
            for (int i = 0; i < values.Length; i++)
                BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(i * 4), values[i]);
            Record(gdsOUT, type, data);
        }

        //8字节实数记录：符号位，7位以64为偏移的16的指数，56位尾数
        private static void Real8(GDSIIout* gdsOUT, int type, params double[] values)
        {
            var data = new byte[values.Length * 8];
            for (int i = 0; i < values.Length; i++)
            {
                double value = Math.Abs(values[i]);
                ulong real = 0;
                // Zero must skip the normalisation, because the second loop would never end on it.
                // Zero stays as eight zero bytes.
                if (value != 0)
                {
                    int exponent = 64;
                    // Larger values are divided down: 1000 becomes 1000/4096 with exponent 67. It
                    // is written 43 3E 80 00 00 00 00 00.
                    for (; value >= 1; exponent++)
                        value /= 16;
                    // Small values are scaled up instead: 0.001 needs two multiplications to reach
                    // 0.256, leaving exponent 62 (0x3E).
                    for (; value < 1.0 / 16; exponent--)
                        value *= 16;
                    // Dividing by 16 is exact, so the mantissa in [1/16, 1) fills 56 bits exactly.
                    real = (values[i] < 0 ? 1UL << 63 : 0) | (ulong)exponent << 56 | (ulong)(value * (1UL << 56));
                }
                BinaryPrimitives.WriteUInt64BigEndian(data.AsSpan(i * 8), real);
            }
            Record(gdsOUT, type, data);
        }

        //字符串记录，用NUL补齐为偶数长度
        private static void Str(GDSIIout* gdsOUT, int type, ReadOnlySpan<byte> text)
        {
            // One NUL byte is added only for odd lengths. "TOP" becomes TOP\0, "CELL" stays four
            // bytes with no terminator, and an empty string gives an empty record.
            var data = new byte[text.Length + text.Length % 2];
            text.CopyTo(data);
            Record(gdsOUT, type, data);
        }

        //以NUL结尾的8位字符串记录
        private static void Str(GDSIIout* gdsOUT, int type, sbyte* text)
        {
            // The span covers the bytes before the first NUL, excluding it. Str copies them into
            // its own array, so the source memory is not held afterwards.
            Str(gdsOUT, type, MemoryMarshal.CreateReadOnlySpanFromNullTerminated((byte*)text));
        }

        //BGNLIB、BGNSTR：当前的年、月、日、时、分、秒，写两次
        private static void Dates(GDSIIout* gdsOUT, int type)
        {
            // Local time is used. The same six values fill both timestamp slots, giving 12 shorts,
            // or 24 data bytes.
            DateTime now = DateTime.Now;
            short[] time = [(short)now.Year, (short)now.Month, (short)now.Day, (short)now.Hour, (short)now.Minute, (short)now.Second];
            Int2(gdsOUT, type, [.. time, .. time]);
        }

        //元素的第一条记录，ELFLAGS与PLEX只在非0时写
        private static void Element(GDSIIout* gdsOUT, int type, short elflags, int plex)
        {
            Record(gdsOUT, type, default);
            // A zero value is treated as absent, so a zero ELFLAGS or PLEX cannot be written
            // explicitly.
            if (elflags != 0)
                Int2(gdsOUT, 0x2601, elflags);
            if (plex != 0)
                Int4(gdsOUT, 0x2F03, plex);
        }

        //STRANS、MAG、ANGLE，只在strans≠0、mag≠1或angle≠0时写
        private static void Transform(GDSIIout* gdsOUT, short strans, double mag, double angle)
        {
            // Exact comparison is used, and a single non-default part writes all three records. A
            // set flag alone still writes MAG 1 and ANGLE 0.
            if (strans == 0 && mag == 1 && angle == 0)
                return;
            Int2(gdsOUT, 0x1A01, strans);
            Real8(gdsOUT, 0x1B05, mag);
            Real8(gdsOUT, 0x1C05, angle);
        }

        //BOUNDARY元素，xy已经闭合
        private static void Polygon(GDSIIout* gdsOUT, List<int> xy, short layer, short datatype, short elflags, int plex)
        {
            Element(gdsOUT, 0x0800, elflags, plex);
            Int2(gdsOUT, 0x0D02, layer);
            Int2(gdsOUT, 0x0E02, datatype);
            Int4(gdsOUT, 0x1003, [.. xy]);
            Record(gdsOUT, 0x1100, default);
        }

        //PATH元素
        private static void PathElement(GDSIIout* gdsOUT, List<int> xy, int width, short layer, short datatype, short pathtype, short elflags, int plex)
        {
            Element(gdsOUT, 0x0900, elflags, plex);
            Int2(gdsOUT, 0x0D02, layer);
            Int2(gdsOUT, 0x0E02, datatype);
            Int2(gdsOUT, 0x2102, pathtype);
            Int4(gdsOUT, 0x0F03, width);
            Int4(gdsOUT, 0x1003, [.. xy]);
            Record(gdsOUT, 0x1100, default);
        }

        //两个数组中的count个点，交替为x、y
        private static List<int> Points(int* pointsX, int* pointsY, int count)
        {
            var xy = new List<int>();
            // Pairs x[i] with y[i], so x {1,2} and y {3,4} give 1,3,2,4. A count of zero or less
            // gives an empty list, and both pointers must hold at least count ints.
            for (int i = 0; i < count; i++)
                xy.AddRange([pointsX[i], pointsY[i]]);
            return xy;
        }

        //圆上从startAng到endAng（度，从+x逆时针）的segmentNum+1个点，取最近的整数
        private static List<int> ArcPoints(int centerX, int centerY, int radius, double startAng, double endAng, short segmentNum)
        {
            var xy = new List<int>();
            for (int i = 0; i <= segmentNum; i++)
            {
                double angle = (startAng + (endAng - startAng) * i / segmentNum) * Math.PI / 180;
                // Math.Round rounds ties to even before the int cast. So 70.71 becomes 71, and
                // cos(90°), about 6e-17, becomes 0.
                xy.AddRange([(int)Math.Round(centerX + radius * Math.Cos(angle)), (int)Math.Round(centerY + radius * Math.Sin(angle))]);
            }
            return xy;
        }
    }
}
