/*
 * Writes a GDSII library to the path in the first argument, then prints the file's size in bytes.
 * Structure CELL holds three rectangles. TOP holds polygons, two paths, a text and a node, plus an
 * SREF and an AREF that place CELL.
 */
using System;
using System.IO;
using TELLERA;

// Writes the GDSII file named by the first argument, using each job of the library once.
var gds = new GDSIIExporter();
// The UNITS values make one database unit 0.001 user unit and 1e-9 m, so a coordinate of 1000
// below means 1 µm.
gds.BeginLib(args[0], 0.001, 1e-9);

gds.BeginStructure("CELL");
gds.Box(0, 0, 1000, 500, 1, 0, 0, 0);
gds.BoxWH(0, 600, 1000, 200, 1, 0, 0, 0);
gds.Square(500, 1200, 300, 2, 0, 0, 0);
gds.EndStructure();

gds.BeginStructure("TOP");
gds.Boundary(new[] { 0, 2000, 1000 }, new[] { 0, 0, 1500 }, 3, 0, 0, 0);
gds.Circle(5000, 0, 800, 32, 4, 0, 0, 0);
gds.Sector(8000, 0, 800, 0, 90, 16, 4, 0, 0, 0);
gds.Arc(11000, 0, 800, 0, 180, 16, 100, 5, 0, GDSIIExporter.PATHTYPE1, 0, 0);
gds.Path(new[] { 0, 3000, 3000 }, new[] { 3000, 3000, 5000 }, 200, 6, 0, GDSIIExporter.PATHTYPE0, 0, 0);
gds.Sref("CELL", 0, -3000, GDSIIExporter.STRANS_REFLECT, 1, 90, 0, 0);
gds.Aref("CELL", new[] { 4000, 10000, 4000 }, new[] { -6000, -6000, -3000 }, 3, 2, 0, 2, 0, 0, 0);
gds.Text(0, 6000, "TOP", 7, 0, GDSIIExporter.PRESENT_HCENTER | GDSIIExporter.PRESENT_VMIDDLE | GDSIIExporter.PRESENT_FONT1, 0, 0, 0, 1, 0, 0, 0);
gds.Node(new[] { 100, 200 }, new[] { 100, 200 }, 8, 0, 0, 0);
gds.EndStructure();

gds.EndLib();
Console.WriteLine($"{args[0]}: {new FileInfo(args[0]).Length} bytes");
