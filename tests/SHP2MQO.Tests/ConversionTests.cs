/*
 * Feeds small fragment-described inputs through the converter's private constructor and checks the
 * exact Metasequoia text it writes. Each test builds an input string, and RunConverter writes it
 * to a temporary .shp file, runs the conversion, reads back the .mqo beside it and deletes both
 * files. The tests cover one object per fragment with offsets and colours, strip fragments that
 * yield no faces, and number parsing under a comma-decimal culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Xunit;

namespace SHP2MQO.Tests
{
    // All tests stay in this class: the converter keeps static state, and xunit runs one class's
    // tests one after another.
    public class ConversionTests
    {
        // Runs the conversion the way Main does, through the private constructor, and returns the
        // written .mqo.
        private static string RunConverter(string shp)
        {
            // A fresh GUID name keeps runs apart, and the converter is expected to write its
            // output to this same path with .mqo appended.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".shp");
            File.WriteAllText(path, shp);
            ConstructorInfo constructor = typeof(Program).GetConstructor(
                BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(string) }, null);
            constructor.Invoke(new object[] { path });
            string mqo = File.ReadAllText(path + ".mqo");
            File.Delete(path);
            File.Delete(path + ".mqo");
            // Line endings are normalised so that the expected strings, written with \n only,
            // match whatever newline the writer used.
            return mqo.Replace("\r\n", "\n");
        }

        [Fact]
        public void WritesOneObjectPerFragmentWithOffsetVerticesAndColouredFaces()
        {
            string mqo = RunConverter(
                "Fragment: body\n" +
                "\tpos: 10 20 30\n" +
                "\tPositions: 3\n" +
                "\t\t0: 1 2 3\n" +
                "\t\t1: 4 5 6\n" +
                "\t\t2: 7 8 9\n" +
                "\tNormals: 1\n" +
                "\t0: 0 0 1\n" +
                "\tColours: 2\n" +
                "\t\t0: 255 0 0\n" +
                "\t\t1: 0 0 255\n" +
                "\tVertices: 3 # Position ID then Colour ID\n" +
                "\t\t0: 0 0\n" +
                "\t\t1: 1 1\n" +
                "\t\t2: 2 0\n" +
                "\tTriangles: 1\n" +
                "\t\t0,1,2\n" +
                "Fragment: head\n" +
                "\tPositions: 2\n" +
                "\t\t0: 1 2 3\n" +
                "\t\t1: 4 5 6\n" +
                "\tNormals: 1\n" +
                "\t0: 0 1 0\n" +
                "\tColours: 1\n" +
                "\t\t0: 0 255 0\n" +
                "\tVertices: 3 # Position ID then Colour ID\n" +
                "\t\t0: 0 0\n" +
                "\t\t1: 1 0\n" +
                "\t\t2: 0 0\n" +
                "\tTriangles: 1\n" +
                "\t\t2,1,0\n");

            const string header = "\tvisible 15\n\tlocking 0\n\tshading 1\n\tfacet 59.5\n\tcolor 0.898 0.498 0.698\n\tcolor_type 0\n";
            const string uv = " M(0) UV(0.00000 0.50000 0.00000 0.00000 0.50000 0.00000) ";
            // Each face corner takes its colour through its vertex's colour ID. 255 0 0 packs to
            // 4278190335 (0xFF0000FF) and 0 0 255 packs to 4294901760 (0xFFFF0000), so red sits in
            // the low byte and alpha is 255.
            Assert.Contains(
                "Object \"body\" {\n" +
                header +
                "\tvertex 3 {\n" +
                "\t\t11  22  33\n" +
                "\t\t14  25  36\n" +
                "\t\t17  28  39\n" +
                "\t}\n" +
                "\tface 1 {\n" +
                "\t\t3 V(0 1 2)" + uv + "COL(4278190335 4294901760 4278190335)\n" +
                "\t}\n" +
                "}\n" +
                "Object \"head\" {\n" +
                header +
                "\tvertex 3 {\n" +
                "\t\t1  2  3\n" +
                "\t\t4  5  6\n" +
                "\t\t1  2  3\n" +
                "\t}\n" +
                "\tface 1 {\n" +
                "\t\t3 V(2 1 0)" + uv + "COL(4278255360 4278255360 4278255360)\n" +
                "\t}\n" +
                "}\n" +
                "Eof\n", mqo);
            Assert.StartsWith("Metasequoia Document\n", mqo);
        }

        [Fact]
        public void ClosesStripFragmentsAndSkipsTheirLines()
        {
            const string body =
                "\tPositions: 1\n\t\t0: 1 2 3\n\tNormals: 1\n\t0: 0 0 1\n\t\t0: 255 0 0\n" +
                "\tVertices: 1 # Position ID then Colour ID\n\t\t0: 0 0\n\tStrips: 1\n\t\t0,0,0\n";
            // Both fragments have only a Strips section, so each object gets its vertex block and
            // is closed straight after it, with no face block.
            string mqo = RunConverter("Fragment: a\n" + body + "Fragment: b\n" + body);

            Assert.Contains("\tvertex 1 {\n\t\t1  2  3\n\t}\n}\nObject \"b\" {\n", mqo);
            Assert.EndsWith("\tvertex 1 {\n\t\t1  2  3\n\t}\n}\nEof\n", mqo);
            // No V( anywhere shows that the strip index lines produced no faces.
            Assert.DoesNotContain("V(", mqo);
        }

        [Fact]
        public void ReadsAndWritesDecimalPointsWhateverTheCulture()
        {
            CultureInfo previous = CultureInfo.CurrentCulture;
            // Comma as the decimal separator and point as the group separator. If the converter
            // parsed or printed with the current culture, 1.25 would be misread or the output
            // would carry commas.
            CultureInfo comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            comma.NumberFormat.NumberGroupSeparator = ".";
            CultureInfo.CurrentCulture = comma;
            try
            {
                string mqo = RunConverter(
                    "Fragment: a\n\tpos: 0.5 0 0\n\tPositions: 1\n\t\t0: 1.25 2 3\n\tNormals: 1\n\t0: 0 0 1\n" +
                    "\t\t0: 255 0 0\n\tVertices: 1 # Position ID then Colour ID\n\t\t0: 0 0\n");
                // 1.25 plus the pos offset 0.5 gives 1.75, written with a point.
                Assert.Contains("\tvertex 1 {\n\t\t1.75  2  3\n", mqo);
            }
            finally
            {
                // Restoring the culture in finally keeps it from leaking into the other tests of
                // this class, even when an assertion fails.
                CultureInfo.CurrentCulture = previous;
            }
        }
    }
}
