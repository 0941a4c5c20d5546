using System;
using System.Runtime.InteropServices;

namespace TELLERA
{
    public unsafe partial class GDSIIExporter
    {
        //打开的文件的结构体地址
        private GDSIIout* gdsOUT;
        //导入gdsii的struct名
        private sbyte* strName;

        //构造函数：分配并初始化GDSIIout结构体
        public GDSIIExporter()
        {
            // The native writer state lives in a fixed 192-byte block obtained from GDSIIWriter.@new,
            // so this size must match what Init initialises.
            strName = null;
            void* memory = GDSIIWriter.@new(192u);
            bool constructed = false;
            // The flag records whether Init returned. If Init throws, the finally block releases the
            // raw block so no half-built writer is left behind.
            try
            {
                // A null block from @new leaves gdsOUT null instead of calling Init on it. Every
                // later call passes gdsOUT straight to native code.
                gdsOUT = memory != null ? GDSIIWriter.Init((GDSIIout*)memory) : null;
                constructed = true;
            }
            finally
            {
                if (!constructed)
                    GDSIIWriter.delete(memory);
            }
        }

        //开始写GDSII文件:BGNLIB
        //const char *fileName  -> 文件路径
        //double dbUnit  ->  dbUnit长度（微米）
        //double dbUnitInMeter   ->  dbUnit长度（米）
        //void BeginLib(GDSIIout *gdsOUT, const short *fileName,double dbUnit,double dbUnitInMeter)
        public void BeginLib(string fileName, double dbUnit, double dbUnitInMeter)
        {
            // Call this first. Structures are opened and closed between BeginLib and EndLib, and
            // EndLib comes last.
            GDSIIWriter.BeginLib(gdsOUT, ConvertWideToChar(fileName), dbUnit, dbUnitInMeter);
        }

        //写GDSII文件：ENDLIB
        //void EndLib(GDSIIout *gdsOUT)
        public void EndLib()
        {
            GDSIIWriter.EndLib(gdsOUT);
        }

        //写GDSII文件：开启新的struct，下一步可以对该struct进行操作
        //const char *strName
        //void BeginStructure(GDSIIout *gdsOUT, const short *strName)
        public void BeginStructure(string strName)
        {
            // Elements drawn after this call go into this structure until EndStructure. Sref and
            // Aref refer to structures by this same name.
            GDSIIWriter.BeginStructure(gdsOUT, ConvertWideToChar(strName));
        }

        //写GDSII文件：结束当前的struct对象的编辑
        //void EndStructure(GDSIIout *gdsOUT)
        public void EndStructure()
        {
            GDSIIWriter.EndStructure(gdsOUT);
        }

        //画长方形
        //int x1,int y1,int x2,int y2，为左下角和右上角的坐标
        //short layer -> 层名，范围在0~63
        //short boxtype -> BOXTYPE，在GDSII文件中没有实际作用
        //short elflags -> 属性即特征量，通常写0为正常图形
        //int plex -> 其它标识，通常写0，代表默认
        //void Box(GDSIIout *gdsOUT, int x1, int y1, int x2, int y2,short layer, short boxtype, short elflags, int plex)
        public void Box(int x1, int y1, int x2, int y2, short layer, short boxtype, short elflags, int plex)
        {
            GDSIIWriter.Box(gdsOUT, x1, y1, x2, y2, layer, boxtype, elflags, plex);
        }

        //画长方形
        //int x，int y -> 起始位置，代表最左下角点
        //int w -> 长方形长度，为x方向
        //int h -> 长方形高度，为y方向
        //short layer -> 层名，范围在0~63
        //short boxtype -> BOXTYPE，在GDSII文件中没有实际作用
        //short elflags -> 属性即特征量，通常写0为正常图形
        //int plex -> 其它标识，通常写0，代表默认
        //void BoxWH(GDSIIout *gdsOUT, int x, int y, int w, int h,short layer, short boxtype, short elflags, int plex)
        public void BoxWH(int x, int y, int w, int h, short layer, short boxtype, short elflags, int plex)
        {
            GDSIIWriter.BoxWH(gdsOUT, x, y, w, h, layer, boxtype, elflags, plex);
        }

        //画正方形
        //int x，int y -> 方形中心点的位置
        //int side -> 正方形边长长度
        //short layer -> 层名，范围在0~63
        //short boxtype -> BOXTYPE，在GDSII文件中没有实际作用
        //short elflags -> 属性即特征量，通常写0为正常图形
        //int plex -> 其它标识，通常写0，代表默认
        //void Square(GDSIIout *gdsOUT, int x,int y, int side,short layer, short boxtype, short elflags, int plex)
        public void Square(int x, int y, int side, short layer, short boxtype, short elflags, int plex)
        {
            GDSIIWriter.Square(gdsOUT, x, y, side, layer, boxtype, elflags, plex);
        }

        //画多变形
        //int[] pointsX -> 顶点x坐标orr
        //int[] pointsY -> 顶点y坐标
        //short layer -> 层名，范围在0~63
        //short boxtype -> BOXTYPE，在GDSII文件中没有实际作用
        //short elflags -> 属性即特征量，通常写0为正常图形
        //int plex -> 其它标识，通常写0，代表默认
        //void Boundary(GDSIIout *gdsOUT, int *pointsX,int *pointsY,short count,short layer, short datatype, short elflags, int plex)
        public void Boundary(int[] pointsX, int[] pointsY, short layer, short datatype, short elflags, int plex)
        {
            // The point count comes from pointsX alone, so pointsY must hold at least as many
            // entries or Marshal.Copy throws. An empty array passes a count of zero.
            int n = pointsX.Length;
            // The coordinates are copied to unmanaged memory so the native writer gets stable int
            // pointers that the garbage collector will not move.
            IntPtr ptrX = Marshal.AllocHGlobal(n * sizeof(int));
            IntPtr ptrY = Marshal.AllocHGlobal(n * sizeof(int));
            Marshal.Copy(pointsX, 0, ptrX, n);
            Marshal.Copy(pointsY, 0, ptrY, n);

            // The count is narrowed to short, so more than 32767 points wraps to a wrong or
            // negative count.
            GDSIIWriter.Boundary(gdsOUT, (int*)ptrX, (int*)ptrY, (short)n, layer, datatype, elflags, plex);
            // The buffers are released right after the native call returns, so they are valid only
            // for the duration of that call.
            Marshal.FreeHGlobal(ptrX);
            Marshal.FreeHGlobal(ptrY);
        }

        //画圆
        //int centerX,int centerY， -> 圆心x,y坐标
        //int radius -> 圆形的半径
        //short segmentNum -> 用作逼近的多边形的边数
        //short layer -> 层名，范围在0~63
        //short boxtype -> BOXTYPE，在GDSII文件中没有实际作用
        //short elflags -> 属性即特征量，通常写0为正常图形
        //int plex -> 其它标识，通常写0，代表默认
        //void Circle(GDSIIout *gdsOUT, int centerX, int centerY, int radius, short segmentNum,short layer, short boxtype, short elflags, int plex)
        public void Circle(int centerX, int centerY, int radius, short segmentNum, short layer, short datatype, short elflags, int plex)
        {
            GDSIIWriter.Circle(gdsOUT, centerX, centerY, radius, segmentNum, layer, datatype, elflags, plex);
        }

        //画弧形
        //int centerX,int centerY， -> 圆心x,y坐标
        //int radius -> 圆形所在大圆半径
        //short startAng -> 弧形的起始角度坐标
        //short endAng -> 弧形的终止角度坐标
        //short segmentNum -> 用作逼近的多边形的边数
        //int width -> 弧形的线宽
        //short layer -> 层名，范围在0~63
        //short boxtype -> BOXTYPE，在GDSII文件中没有实际作用
        //short elflags -> 属性即特征量，通常写0为正常图形
        //int plex -> 其它标识，通常写0，代表默认
        //void Arc(GDSIIout *gdsOUT, int centerX, int centerY, int radius, short startAng, short endAng, short segmentNum,int width,short layer, short boxtype,short pathtype, short elflags, int plex)
        public void Arc(int centerX, int centerY, int radius, double startAng, double endAng, short segmentNum, int width, short layer, short datatype, short pathtype, short elflags, int plex)
        {
            GDSIIWriter.Arc(gdsOUT, centerX, centerY, radius, startAng, endAng, segmentNum, width, layer, datatype, pathtype, elflags, plex);
        }

        //画扇形
        //int centerX,int centerY， -> 圆心x,y坐标
        //int radius -> 圆形的半径
        //short startAng -> 弧形的起始角度坐标
        //short endAng -> 弧形的终止角度坐标
        //short segmentNum -> 用作逼近的多边形的边数
        //short layer -> 层名，范围在0~63
        //short boxtype -> BOXTYPE，在GDSII文件中没有实际作用
        //short elflags -> 属性即特征量，通常写0为正常图形
        //int plex -> 其它标识，通常写0，代表默认
        //void Sector(GDSIIout *gdsOUT, int centerX, int centerY, int radius, short startAng, short endAng, short segmentNum,short layer, short boxtype, short elflags,int plex)
        public void Sector(int centerX, int centerY, int radius, double startAng, double endAng, short segmentNum, short layer, short datatype, short elflags, int plex)
        {
            GDSIIWriter.Sector(gdsOUT, centerX, centerY, radius, startAng, endAng, segmentNum, layer, datatype, elflags, plex);
        }

        //导入之前的gdsii文件
        //const char *strName
        //int x,int y -> 导入文件的位置坐标位置
        //short strans -> 导入文件的翻转，具体请看函数中的case定义
        //double mag -> 大小比例
        //double angle -> 逆时针旋转角度
        //short elflags -> 属性即特征量，通常写0为正常图形
        //int plex -> 其它标识，通常写0，代表默认
        //void Sref(GDSIIout *gdsOUT, const short *strName, int x, int y, short strans, double mag, double angle, short elflags, int plex)
        public void Sref(string strName, int x, int y, short strans, double mag, double angle, short elflags, int plex)
        {
            GDSIIWriter.Sref(gdsOUT, ConvertWideToChar(strName), x, y, strans, mag, angle, elflags, plex);
        }

        //导入变量较多的gdsii文件
        //const char *strName
        //int[] pointsX -> 导入文件的整体旋转后，内部单元结构导入的位置矩阵中的左下角的点的坐标 
        //int[] pointsY -> 导入文件的整体旋转后，内部单元结构导入的位置矩阵中的左下角的点的坐标 
        //short col -> 列数
        //short row -> 行数
        //short strans -> 导入文件的翻转，具体请看函数中的case定义
        //double mag -> 大小比例
        //double angle0 -> 逆时针旋转角度
        //short elflags -> 属性即特征量，通常写0为正常图形
        //int plex -> 其它标识，通常写0，代表默认
        //void Aref(GDSIIout *gdsOUT, const short *strName,int *pointsX, int *pointsY, short col, short row, short strans, double mag, double angle0,short elflags, int plex)
        public void Aref(string strName, int[] pointsX, int[] pointsY, short col, short row, short strans, double mag, double angle0, short elflags, int plex)
        {
            // The count is used only to size and copy the buffers and is not passed to GDSIIWriter.Aref. col
            // and row are passed separately, so the arrays must hold the points GDSIIWriter.Aref reads.
            int n = pointsX.Length;
            IntPtr ptrX = Marshal.AllocHGlobal(n * sizeof(int));
            IntPtr ptrY = Marshal.AllocHGlobal(n * sizeof(int));
            Marshal.Copy(pointsX, 0, ptrX, n);
            Marshal.Copy(pointsY, 0, ptrY, n);
            // As in Boundary, pointsY needs at least pointsX.Length entries, and the buffers are
            // freed once GDSIIWriter.Aref returns.
            GDSIIWriter.Aref(gdsOUT, ConvertWideToChar(strName), (int*)ptrX, (int*)ptrY, col, row, strans, mag, angle0, elflags, plex);
            Marshal.FreeHGlobal(ptrX);
            Marshal.FreeHGlobal(ptrY);
        }

        //画线
        //int[] pointsX -> 顶点x坐标
        //int[] pointsY -> 顶点y坐标
        //int width -> 线宽
        //short layer -> 层名，范围在0~63
        //short boxtype -> BOXTYPE，在GDSII文件中没有实际作用
        //short elflags -> 属性即特征量，通常写0为正常图形
        //int plex -> 其它标识，通常写0，代表默认
        //void Path(GDSIIout* gdsOUT, int* pointsX, int* pointsY, short count, int width, short layer, short datatype, short pathtype, short elflags, int plex)
        public void Path(int[] pointsX, int[] pointsY, int width, short layer, short datatype, short pathtype, short elflags, int plex)
        {
            // The same marshalling rules as Boundary apply. The count is taken from pointsX and
            // narrowed to short.
            int n = pointsX.Length;
            IntPtr ptrX = Marshal.AllocHGlobal(n * sizeof(int));
            IntPtr ptrY = Marshal.AllocHGlobal(n * sizeof(int));
            Marshal.Copy(pointsX, 0, ptrX, n);
            Marshal.Copy(pointsY, 0, ptrY, n);

            GDSIIWriter.Path(gdsOUT, (int*)ptrX, (int*)ptrY, (short)n, width, layer, datatype, pathtype, elflags, plex);
            Marshal.FreeHGlobal(ptrX);
            Marshal.FreeHGlobal(ptrY);
        }

        //画字符
        //int pointsX, int pointsY -> 左最下角的坐标
        //const char* msg -> 文本字符，只能包含英文
        //short type -> 文本类型，0为标识通常设为0
        //short presentation ->指示文本如何呈现的标志，包括垂直对准和字体，http://www.unige.ch/cuso-ivm/v_ups/gdsii/documents/stream_EN.htm，搜索'gdsii'即可
        //short pathtype -> 线段类型，储存文本字符的转角特征信息
        //int width ->  线段宽度，默认为0
        //short strans -> 导入文件的翻转，具体请看函数中的case定义
        //double mag -> 大小比例
        //double angle -> 逆时针旋转角度
        //short elflags -> 属性即特征量，通常写0为正常图形
        //int plex -> 其它标识，通常写0，代表默认
        //void Text(GDSIIout* gdsOUT, int pointsX, int pointsY, const char* msg, short layer, short type, short presentation,short pathtype, int width, short strans, double mag, double angle, short elflags, int plex)
        public void Text(int pointsX, int pointsY, string msg, short layer, short txtType, short presentation, short pathtype, int width, short strans, double mag, double angle, short elflags, int plex)
        {
            GDSIIWriter.Text(gdsOUT, pointsX, pointsY, ConvertWideToChar(msg), layer, txtType, presentation, pathtype, width, strans, mag, angle, elflags, plex);
        }

        //画节点
        //int[] pointsX -> 顶点x坐标
        //int[] pointsY -> 顶点y坐标
        //short layer -> 层名，范围在0~63
        //short nodeType -> 节点类型，通常为0
        //short elflags -> 属性即特征量，通常写0为正常图形
        //int plex -> 其它标识，通常写0，代表默认
        //void Node(GDSIIout *gdsOUT, int *pointsX, int *pointsY, short count, short layer, short nodeType, short elflags, int plex)
        public void Node(int[] pointsX, int[] pointsY, short layer, short nodeType, short elflags,  int plex)
        {
            // The same marshalling rules as Boundary apply. The count is taken from pointsX and
            // narrowed to short.
            int n = pointsX.Length;
            IntPtr ptrX = Marshal.AllocHGlobal(n * sizeof(int));
            IntPtr ptrY = Marshal.AllocHGlobal(n * sizeof(int));
            Marshal.Copy(pointsX, 0, ptrX, n);
            Marshal.Copy(pointsY, 0, ptrY, n);

            GDSIIWriter.Node(gdsOUT, (int*)ptrX, (int*)ptrY, (short)n, layer, nodeType, elflags, plex);
            Marshal.FreeHGlobal(ptrX);
            Marshal.FreeHGlobal(ptrY);


        }

        /// <summary>
        /// Presentation flags occupy separate bit fields and are combined with bitwise OR.
        /// Horizontal alignment uses bits 0 to 1, vertical alignment bits 2 to 3, and font bits 4
        /// to 5. For example, HCENTER | VMIDDLE | FONT1 = 1 + 4 + 16 = 21.
        /// </summary>
        public const short PRESENT_HLEFT = 0;   // 文本水平靠左
        public const short PRESENT_HCENTER = 1;   // 文本水平居中
        public const short PRESENT_HRIGHT = 2;   // 文本水平靠右

        /// <summary>
        /// VTOP is zero, so leaving out a vertical flag gives top alignment. In the same way, HLEFT
        /// and FONT0 are the defaults of their fields.
        /// </summary>
        public const short PRESENT_VTOP = 0 << 2;   // 文本垂直靠上
        public const short PRESENT_VMIDDLE = 1 << 2;   // 文本垂直居中
        public const short PRESENT_VBOTTOM = 2 << 2;   // 文本垂直靠下

        /// <summary>
        /// FONT0 to FONT3 are 0, 16, 32 and 48, which fills the two-bit font field.
        /// </summary>
        public const short PRESENT_FONT0 = 0 << 4;
        public const short PRESENT_FONT1 = 1 << 4;
        public const short PRESENT_FONT2 = 2 << 4;
        public const short PRESENT_FONT3 = 3 << 4;

        /// <summary>
        /// There is no PATHTYPE3. Path and Arc accept these values as their pathtype argument.
        /// </summary>
        public const short PATHTYPE0 = 0;   // Square ended
        public const short PATHTYPE1 = 1;   // Round ended
        public const short PATHTYPE2 = 2;   // Square ended, extend by 1/2
        public const short PATHTYPE4 = 4;   // Square ended, extend by variables

        public const short ELFLAGS_0 = 0;                                    // 0
        public const short ELFLAGS_TEMPLATE = 1;                                    // 图形模板（1：图形是模板）  0
        public const short ELFLAGS_EXTERIOR = 2;										// 图形属性（0：优先，1：外部）  0
        /// <summary>
        /// STRANS values are combined with bitwise OR and passed as the strans argument of Sref,
        /// Aref and Text.
        /// </summary>
        public const short STRANS_0 = 0;
        /// <summary>
        /// ABSMAG is bit 2 (value 4) and ABSANG is bit 1 (value 2), so both together give 6.
        /// </summary>
        public const short STRANS_ABSMAG = 1 << 2;  // 绝对放大比例
        public const short STRANS_ABSANG = 1 << 1;  // 绝对旋转角度
        /// <summary>
        /// Bit 15 does not fit in a positive short. The unchecked cast stores it as -32768, which
        /// has the same bit pattern as 0x8000. Combined with ABSMAG, for example, the result is
        /// unchecked((short)(0x8000 | 4)).
        /// </summary>
        public const short STRANS_REFLECT = unchecked((short)(1 << 15));  // 镜射绕x轴

        /// <summary>
        /// This value sets only the highest byte of the plex int to 0x01, leaving the lower three
        /// bytes free to be combined with an id.
        /// </summary>
        public const int PLEX_HEAD = 0x01000000; // 其它标示(图形id最高字节为：0x01)0
    }
}
