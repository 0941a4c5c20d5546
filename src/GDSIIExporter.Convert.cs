/*
 * Copies a string into unmanaged memory as NUL-terminated ANSI and frees the previous copy first,
 * so each returned pointer lasts only until the next call.
 */
using System;
using System.Runtime.InteropServices;

namespace TELLERA
{
    public unsafe partial class GDSIIExporter
    {
        //把string转换为以NUL结尾的8位字符串，保存在strName中，并释放上一次的副本
        private sbyte* ConvertWideToChar(string text)
        {
            if (strName != null)
                Marshal.FreeHGlobal((IntPtr)strName);
            strName = (sbyte*)Marshal.StringToHGlobalAnsi(text);
            return strName;
        }
    }
}
