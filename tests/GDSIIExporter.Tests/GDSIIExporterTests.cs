/*
 * Checks the exact bytes GDSIIExporter writes. Each test writes a real file in a fresh temporary
 * folder, reads it back as (type, data) records, and compares record order and decoded values.
 * Write wraps the drawing calls in one library with structure TOP. Element then narrows the record
 * list to one element, whose records are looked up by type through Data and decoded with
 * big-endian helpers that mirror the writer's encodings.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace TELLERA.Tests
{
    public class GDSIIExporterTests
    {
        // Writes a library with the structure TOP holding what draw adds, and reads its records back.
        private static List<(int Type, byte[] Data)> Write(Action<GDSIIExporter> draw)
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "test.gds");
            var gds = new GDSIIExporter();
            gds.BeginLib(path, 0.001, 1e-9);
            gds.BeginStructure("TOP");
            draw(gds);
            gds.EndStructure();
            gds.EndLib();
            return Read(path);
        }

        // Splits a file into its records, then deletes its temporary folder: a 2-byte length with the 4-byte header, the type, the data.
        private static List<(int Type, byte[] Data)> Read(string path)
        {
            byte[] file = File.ReadAllBytes(path);
            // Deleting right after reading means a later failing assertion leaves no file behind.
            Directory.Delete(Path.GetDirectoryName(path), true);
            var records = new List<(int, byte[])>();
            for (int at = 0, length; at < file.Length; at += length)
            {
                length = BinaryPrimitives.ReadUInt16BigEndian(file.AsSpan(at));
                // The step advances by the stored length, header included. A length of 4, as for
                // ENDEL or ENDLIB, yields an empty data array.
                records.Add((BinaryPrimitives.ReadUInt16BigEndian(file.AsSpan(at + 2)), file[(at + 4)..(at + length)]));
            }
            return records;
        }

        // The records of the index-th element that starts with type, up to its ENDEL.
        private static List<(int Type, byte[] Data)> Element(List<(int Type, byte[] Data)> records, int type, int index = 0)
        {
            // ElementAt throws when fewer than index+1 records of that type exist, which fails the
            // test.
            int start = records.Select((r, i) => (r, i)).Where(p => p.r.Type == type).ElementAt(index).i;
            // TakeWhile stops before ENDEL, so ENDEL never appears in the result. The asserted
            // type lists therefore end with XY or STRING.
            return records.Skip(start).TakeWhile(r => r.Type != 0x1100).ToList();
        }

        private static byte[] Data(List<(int Type, byte[] Data)> records, int type)
        {
            // Single throws if the type is missing or repeated, so each lookup also asserts that
            // exactly one such record exists.
            return records.Single(r => r.Type == type).Data;
        }

        private static int[] Int4(byte[] data)
        {
            return Enumerable.Range(0, data.Length / 4).Select(i => BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(i * 4))).ToArray();
        }

        private static short[] Int2(byte[] data)
        {
            return Enumerable.Range(0, data.Length / 2).Select(i => BinaryPrimitives.ReadInt16BigEndian(data.AsSpan(i * 2))).ToArray();
        }

        private static double Real8(byte[] data, int index)
        {
            ulong bits = BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(index * 8));
            // Reverses the writer's encoding: the low 56 bits over 2^56 give the mantissa, which
            // is scaled by 16 to the power of the 7-bit exponent minus 64.
            double value = (bits & 0x00FFFFFFFFFFFFFF) / Math.Pow(2, 56) * Math.Pow(16, (int)(bits >> 56 & 0x7F) - 64);
            return bits >> 63 == 1 ? -value : value;
        }

        [Fact]
        public void LibraryFileHasHeaderDatesNameUnitsAndEnd()
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "lib.gds");
            var gds = new GDSIIExporter();
            gds.BeginLib(path, 0.001, 1e-9);
            gds.EndLib();
            var records = Read(path);
            // With no structures, the file holds only the four library records and ENDLIB.
            Assert.Equal(new[] { 0x0002, 0x0102, 0x0206, 0x0305, 0x0400 }, records.Select(r => r.Type));
            Assert.Equal(new short[] { 600 }, Int2(Data(records, 0x0002)));
            short[] dates = Int2(Data(records, 0x0102));
            Assert.Equal(12, dates.Length);
            Assert.Equal(DateTime.Now.Year, dates[0]);
            Assert.Equal(dates[..6], dates[6..]);
            Assert.Equal("lib\0", Encoding.ASCII.GetString(Data(records, 0x0206)));
            byte[] units = Data(records, 0x0305);
            // 0.001 and 1e-9 are not exact in base 16, so a relative error of 1e-15 is accepted.
            Assert.Equal(0.001, Real8(units, 0), 0.001 * 1e-15);
            Assert.Equal(1e-9, Real8(units, 1), 1e-9 * 1e-15);
        }

        [Fact]
        public void StructureHasDatesAndPaddedName()
        {
            var records = Write(g => { });
            // Skip(4) passes over HEADER, BGNLIB, LIBNAME and UNITS.
            Assert.Equal(new[] { 0x0502, 0x0606, 0x0700, 0x0400 }, records.Skip(4).Select(r => r.Type));
            // Twelve 2-byte values: year, month, day, hour, minute and second, twice.
            Assert.Equal(24, Data(records, 0x0502).Length);
            Assert.Equal("TOP\0", Encoding.ASCII.GetString(Data(records, 0x0606)));
        }

        [Fact]
        public void RectanglesAreClosedBoxes()
        {
            var records = Write(g =>
            {
                g.Box(0, 0, 10, 20, 1, 2, 0, 0);
                g.BoxWH(5, 5, 10, 20, 1, 2, 0, 0);
                g.Square(0, 0, 10, 1, 2, 0, 0);
            });
            var box = Element(records, 0x2D00);
            // A BOX carries BOXTYPE where other shapes carry DATATYPE. No ELFLAGS or PLEX appear,
            // because both are zero.
            Assert.Equal(new[] { 0x2D00, 0x0D02, 0x2E02, 0x1003 }, box.Select(r => r.Type));
            Assert.Equal(new short[] { 1 }, Int2(Data(box, 0x0D02)));
            Assert.Equal(new short[] { 2 }, Int2(Data(box, 0x2E02)));
            Assert.Equal(new[] { 0, 0, 10, 0, 10, 20, 0, 20, 0, 0 }, Int4(Data(box, 0x1003)));
            // BoxWH from (5,5) with width 10 and height 20 reaches (15,25). Square of side 10 at
            // the origin spans -5 to 5.
            Assert.Equal(new[] { 5, 5, 15, 5, 15, 25, 5, 25, 5, 5 }, Int4(Data(Element(records, 0x2D00, 1), 0x1003)));
            Assert.Equal(new[] { -5, -5, 5, -5, 5, 5, -5, 5, -5, -5 }, Int4(Data(Element(records, 0x2D00, 2), 0x1003)));
        }

        [Fact]
        public void BoundaryIsClosedPolygon()
        {
            var boundary = Element(Write(g => g.Boundary(new[] { 0, 10, 0 }, new[] { 0, 0, 10 }, 3, 4, 0, 0)), 0x0800);
            Assert.Equal(new[] { 0x0800, 0x0D02, 0x0E02, 0x1003 }, boundary.Select(r => r.Type));
            Assert.Equal(new short[] { 4 }, Int2(Data(boundary, 0x0E02)));
            Assert.Equal(new[] { 0, 0, 10, 0, 0, 10, 0, 0 }, Int4(Data(boundary, 0x1003)));
        }

        [Fact]
        public void BoundaryWithoutPointsWritesNoneAndShortYThrows()
        {
            Assert.Empty(Data(Element(Write(g => g.Boundary(new int[0], new int[0], 1, 0, 0, 0)), 0x0800), 0x1003));
            // A y array shorter than x must raise an ArgumentException. This exporter never had
            // BeginLib called.
            Assert.ThrowsAny<ArgumentException>(() => new GDSIIExporter().Boundary(new[] { 0, 1 }, new[] { 0 }, 1, 0, 0, 0));
        }

        [Fact]
        public void CircleAndSectorAreRoundedPolygons()
        {
            var records = Write(g =>
            {
                g.Circle(0, 0, 100, 4, 1, 0, 0, 0);
                g.Sector(0, 0, 100, 0, 90, 2, 1, 0, 0, 0);
            });
            Assert.Equal(new[] { 100, 0, 0, 100, -100, 0, 0, -100, 100, 0 }, Int4(Data(Element(records, 0x0800), 0x1003)));
            // The 45° point, 70.71 in x and y, rounds to 71,71, and the outline starts and ends at
            // the centre.
            Assert.Equal(new[] { 0, 0, 100, 0, 71, 71, 0, 100, 0, 0 }, Int4(Data(Element(records, 0x0800, 1), 0x1003)));
        }

        [Fact]
        public void ArcIsPathOnCircle()
        {
            var arc = Element(Write(g => g.Arc(0, 0, 100, 0, 180, 2, 10, 1, 2, GDSIIExporter.PATHTYPE1, 0, 0)), 0x0900);
            // The arc stays open: three points with no repeat of the first.
            Assert.Equal(new[] { 0x0900, 0x0D02, 0x0E02, 0x2102, 0x0F03, 0x1003 }, arc.Select(r => r.Type));
            Assert.Equal(new short[] { 1 }, Int2(Data(arc, 0x2102)));
            Assert.Equal(new[] { 10 }, Int4(Data(arc, 0x0F03)));
            Assert.Equal(new[] { 100, 0, 0, 100, -100, 0 }, Int4(Data(arc, 0x1003)));
        }

        [Fact]
        public void PathHasWidthAndOpenPoints()
        {
            var path = Element(Write(g => g.Path(new[] { 0, 50, 50 }, new[] { 0, 0, 30 }, 4, 1, 0, GDSIIExporter.PATHTYPE2, 0, 0)), 0x0900);
            Assert.Equal(new short[] { 2 }, Int2(Data(path, 0x2102)));
            Assert.Equal(new[] { 4 }, Int4(Data(path, 0x0F03)));
            Assert.Equal(new[] { 0, 0, 50, 0, 50, 30 }, Int4(Data(path, 0x1003)));
        }

        [Fact]
        public void SrefAndArefPlaceStructure()
        {
            var records = Write(g =>
            {
                g.Sref("CELL", 5, 6, GDSIIExporter.STRANS_REFLECT | GDSIIExporter.STRANS_ABSANG, 2, 90, 0, 0);
                g.Aref("CELL", new[] { 0, 200, 0 }, new[] { 0, 0, 150 }, 2, 3, 0, 1, 0, 0, 0);
            });
            var sref = Element(records, 0x0A00);
            Assert.Equal(new[] { 0x0A00, 0x1206, 0x1A01, 0x1B05, 0x1C05, 0x1003 }, sref.Select(r => r.Type));
            Assert.Equal("CELL", Encoding.ASCII.GetString(Data(sref, 0x1206)));
            Assert.Equal(new short[] { unchecked((short)0x8002) }, Int2(Data(sref, 0x1A01)));
            Assert.Equal(new[] { 5, 6 }, Int4(Data(sref, 0x1003)));
            var aref = Element(records, 0x0B00);
            // The default transform writes no STRANS, MAG or ANGLE. COLROW holds 2 columns, then 3
            // rows.
            Assert.Equal(new[] { 0x0B00, 0x1206, 0x1302, 0x1003 }, aref.Select(r => r.Type));
            Assert.Equal(new short[] { 2, 3 }, Int2(Data(aref, 0x1302)));
            Assert.Equal(new[] { 0, 0, 200, 0, 0, 150 }, Int4(Data(aref, 0x1003)));
        }

        [Fact]
        public void TextHasPresentationAndString()
        {
            short presentation = GDSIIExporter.PRESENT_HCENTER | GDSIIExporter.PRESENT_VMIDDLE | GDSIIExporter.PRESENT_FONT1;
            var text = Element(Write(g => g.Text(1, 2, "pin", 3, 4, presentation, 0, 0, 0, 1, 0, 0, 0)), 0x0C00);
            // PATHTYPE and WIDTH are written even though both are zero.
            Assert.Equal(new[] { 0x0C00, 0x0D02, 0x1602, 0x1701, 0x2102, 0x0F03, 0x1003, 0x1906 }, text.Select(r => r.Type));
            Assert.Equal(new short[] { 4 }, Int2(Data(text, 0x1602)));
            Assert.Equal(new short[] { 21 }, Int2(Data(text, 0x1701)));
            Assert.Equal(new[] { 1, 2 }, Int4(Data(text, 0x1003)));
            // "pin" has odd length, so one NUL pads it to four bytes.
            Assert.Equal("pin\0", Encoding.ASCII.GetString(Data(text, 0x1906)));
        }

        [Fact]
        public void NodeHasTypeAndPoints()
        {
            var node = Element(Write(g => g.Node(new[] { 1, 2 }, new[] { 3, 4 }, 5, 6, 0, 0)), 0x1500);
            Assert.Equal(new[] { 0x1500, 0x0D02, 0x2A02, 0x1003 }, node.Select(r => r.Type));
            Assert.Equal(new short[] { 6 }, Int2(Data(node, 0x2A02)));
            Assert.Equal(new[] { 1, 3, 2, 4 }, Int4(Data(node, 0x1003)));
        }

        [Fact]
        public void ElflagsAndPlexOnlyWhenNotZero()
        {
            var records = Write(g =>
            {
                g.Box(0, 0, 1, 1, 1, 0, 0, 0);
                g.Box(0, 0, 1, 1, 1, 0, GDSIIExporter.ELFLAGS_TEMPLATE, GDSIIExporter.PLEX_HEAD | 5);
            });
            Assert.DoesNotContain(Element(records, 0x2D00), r => r.Type == 0x2601 || r.Type == 0x2F03);
            var box = Element(records, 0x2D00, 1);
            // ELFLAGS and PLEX sit directly after the BOX record, ahead of LAYER.
            Assert.Equal(new[] { 0x2D00, 0x2601, 0x2F03, 0x0D02 }, box.Take(4).Select(r => r.Type));
            Assert.Equal(new short[] { 1 }, Int2(Data(box, 0x2601)));
            Assert.Equal(new[] { 0x01000005 }, Int4(Data(box, 0x2F03)));
        }

        [Fact]
        public void TransformOnlyWhenNotDefaultWithExactReals()
        {
            var records = Write(g =>
            {
                g.Sref("A", 0, 0, 0, 1, 0, 0, 0);
                g.Sref("A", 0, 0, GDSIIExporter.STRANS_ABSMAG, 1, 0, 0, 0);
                g.Sref("A", 0, 0, 0, 2, -90, 0, 0);
            });
            Assert.DoesNotContain(Element(records, 0x0A00), r => r.Type == 0x1A01);
            var flagged = Element(records, 0x0A00, 1);
            Assert.Equal(new short[] { 4 }, Int2(Data(flagged, 0x1A01)));
            // Setting only a flag still writes MAG and ANGLE. 1 is 1/16 × 16, encoded 41 10 and
            // zeros; 0 is eight zero bytes.
            Assert.Equal(new byte[] { 0x41, 0x10, 0, 0, 0, 0, 0, 0 }, Data(flagged, 0x1B05));
            Assert.Equal(new byte[8], Data(flagged, 0x1C05));
            var scaled = Element(records, 0x0A00, 2);
            // STRANS 0 is written because mag and angle differ. For 2 = 2/16 × 16, the bytes are
            // 0x41 then 0x20. For -90 = -(90/256) × 16², the sign bit and exponent 66 give 0xC2,
            // followed by 0x5A.
            Assert.Equal(new short[] { 0 }, Int2(Data(scaled, 0x1A01)));
            Assert.Equal(new byte[] { 0x41, 0x20, 0, 0, 0, 0, 0, 0 }, Data(scaled, 0x1B05));
            Assert.Equal(new byte[] { 0xC2, 0x5A, 0, 0, 0, 0, 0, 0 }, Data(scaled, 0x1C05));
        }
    }
}
