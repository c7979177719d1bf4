/* SHP2MQO
 * 
 * SHP2MQO is tiny programm in C#, which converts the *.shp 
 * file format from konami from Silent Hill series to
 * metasequoia 3D Rendering Format *mqo.
 * All normal information will be lost.
 * To run this it needs .net version 2 or newer.
 * you can call scripts for example converting the vram to png
 * with:
 * loop "(&objlist)#*.shp">"noname.bat" -g
 */


using System;
using System.Collections;
using System.Globalization;
using System.IO;

namespace SHP2MQO
{
    class Program
    {
        private string shp_filename;

        //object header,
        // modify this as you need it
        private const string OBJHEADER =

            "\tvisible 15" + "\n" +
            "\tlocking 0" + "\n" +
            "\tshading 1" + "\n" +
            "\tfacet 59.5" + "\n" +
            "\tcolor 0.898 0.498 0.698" + "\n" +
            "\tcolor_type 0";


        //header for metasequioa mqo with material
        private const string MQOHEADER =
"Metasequoia Document" + "\n" +
"Format Text Ver 1.0" + "\n" +
"" + "\n" +
"Scene {" + "\n" +
"	pos 0.0000 0.0000 1500.0000" + "\n" +
"	lookat 0.0000 0.0000 0.0000" + "\n" +
"	head -0.5736" + "\n" +
"	pich 0.3436" + "\n" +
"	ortho 0" + "\n" +
"	zoom2 5.0000" + "\n" +
"	amb 0.250 0.250 0.250" + "\n" +
"}" + "\n" +
"Material 1 {" + "\n" +
"	\"mat1\" shader(1) vcol(1) col(1.000 1.000 1.000 1.000) dif(0.800) amb(0.600) emi(0.000) spc(0.000) power(5.00)" + "\n" +
"}" + "\n";

        //collection for containing vertices saved with vertex index
        static ArrayList Vertice;
        static ArrayList Positions;
        static ArrayList Colors;
        static StreamWriter writer;

        //this position is added to the position vectors in a shp fragment
        //this way all fragments are loaded with the right position
        static Position objpos;

        //states for state machine
        private State state;
        private enum State
        {
            FRAGMENT,
            POSITION,
            NORMAL,
            VERTICE,
            FACE,
            STRIP

        }

        static void Main(string[] args)
        {

            if (args.Length > 0)
            {
                // The constructor performs the whole conversion. The instance is not used
                // afterwards.
                new Program(args[0]);
            }
            else
            {
                Console.WriteLine("SHP2MQO usage: >SHP2MQO filename");

            }

            Console.WriteLine("done. hit any key");
            // This waits for a key so the console window stays open when the tool is started by
            // drag and drop.
            Console.ReadKey();
        }

        /// <summary>
        /// initialized all static vars and loads shp file
        /// </summary>
        /// <param name="filename">filepath/name of shp file to convert</param>
        private Program(string filename)
        {
            shp_filename = filename;

            Vertice = new ArrayList();
            Positions = new ArrayList();
            Colors = new ArrayList();
            objpos = new Position();
            loadSHP();
        }

        /// <summary>
        /// main loop which switches through all states and calls the appropriate command for the state
        /// </summary>
        private void loadSHP()
        {
            string line = "";
            Console.WriteLine("loading from: {0}", shp_filename);
            // The output name appends ".mqo" to the full input name, so "a.shp" becomes
            // "a.shp.mqo".
            string newfilename = shp_filename + ".mqo";
            Console.WriteLine("writing to: {0}", newfilename);
            using (StreamReader sr = new StreamReader(shp_filename))
            using (writer = new StreamWriter(newfilename))
            {
                writer.WriteLine(MQOHEADER);
                while ((line = sr.ReadLine()) != null)
                {

                    switch (state)
                    {

                        case State.FRAGMENT:
                            if (line.Contains("Fragment"))
                            {
                                StartObj(line);

                            }

                            // StartObj resets objpos to zero, so the "pos:" line must come after
                            // its Fragment header and before Positions. Offsets are added while
                            // the positions are parsed, not afterwards.
                            if (line.Contains("pos:"))
                            {
                                string[] strs;
                                line = line.Replace("pos:", "");
                                line = line.Trim();
                                strs = line.Split(' ');
                                objpos.X = Convert.ToDouble(strs[0], CultureInfo.InvariantCulture);
                                objpos.Y = Convert.ToDouble(strs[1], CultureInfo.InvariantCulture);
                                objpos.Z = Convert.ToDouble(strs[2], CultureInfo.InvariantCulture);
                            }
                            if (line.Contains("Positions"))
                            {
                                state = State.POSITION;
                            }
                            break;
                        case State.POSITION:
                            // Normal lines are ignored. Only the colour lines in this section are
                            // kept.
                            if (line.Contains("Normals"))
                            {
                                state = State.NORMAL;
                            }
                            else if (line.Contains(":"))
                            {
                                //position parsing
                                line = ParsePosition(line);
                            }


                            break;
                        case State.NORMAL:
                            if (line.Contains("Vertices"))
                            {
                                state = State.VERTICE;
                                // The count after "Vertices:" is written as the vertex block size,
                                // so it must match the number of vertex lines that follow.
                                line = StartVertex(line);
                            }
                            // This check sees the line as returned by StartVertex, which is
                            // trimmed. The Vertices header therefore has no double tab left and is
                            // not taken as a colour.
                            if (line.Contains("\t\t")) //color are only indented twice
                            {
                                //color parsing
                                line = ParseColor(line);
                            }
                            break;
                        case State.VERTICE:
                            if (line.Contains("Triangles"))
                            {
                                // The vertex block must be closed before the face block opens,
                                // because MQO blocks nest inside the Object.
                                writer.WriteLine("\t" + "}");
                                state = State.FACE;
                                StartFace(line);
                            }
                            else if (line.Contains("Strips"))
                            {
                                // The vertex block stays open, and remaining lines are skipped
                                // until the next Fragment. EndObj closes the block with the object.
                                Console.WriteLine("Strips found: currently not supported");
                                Console.WriteLine("Conversion will be imcomplete");
                                state = State.STRIP;
                            }
                            else if (line.Contains(":"))
                            {
                                //vertice parsing
                                line = ParseVertex(line);
                            }
                            break;
                        case State.STRIP:
                        case State.FACE:
                            // A new Fragment closes the current object before opening the next
                            // one. The first object is opened from the FRAGMENT state instead.
                            if (line.Contains("Fragment"))
                            {
                                state = State.FRAGMENT;
                                EndObj();
                                StartObj(line);
                            }
                            break;



                    }

                    // This runs after the switch in every state but STRIP, so any other line containing
                    // a comma is written as a face, not only lines inside a Triangles section.
                    if (state != State.STRIP && line.Contains(","))
                    {
                        //face parsing
                        line = ParseFace(line);
                    }







                }
                // This closes the last open object. It is written even if no Fragment line was
                // ever seen.
                EndObj();
                writer.WriteLine("Eof");
                Console.WriteLine("done.");


            }

        }

        private static string StartVertex(string line)
        {
            line = line.Replace("\tVertices:", "");
            line = line.Replace("# Position ID then Colour ID", "");
            line = line.Trim();

            writer.Write("\tvertex ");
            writer.Write(line);
            writer.WriteLine(" {");

            return line;
        }

        private static string StartFace(string line)
        {
            line = line.Replace("\tTriangles:", "");
            line = line.Trim();

            writer.Write("\tface ");
            writer.Write(line);
            writer.WriteLine(" {");

            return line;
        }
        private void EndObj()
        {
            writer.WriteLine("\t" + "}" + "\n" + "}");
        }

        private static string ParseFace(String line)
        {

            line = line.Trim();
            string[] strs = line.Split(',');
            // Face indices refer to Vertice, which holds only the current fragment's vertices. An
            // index past the end throws.
            Vertex vertex_0 = (Vertex)Vertice[int.Parse(strs[0])];
            Vertex vertex_1 = (Vertex)Vertice[int.Parse(strs[1])];
            Vertex vertex_2 = (Vertex)Vertice[int.Parse(strs[2])];
            line = line.Replace(",", " ");
            // Every face uses material 0 with fixed UVs. Only the per-corner colours come from the
            // data.
            writer.WriteLine("\t" + "\t" + "3 V({0}) M(0) UV(0.00000 0.50000 0.00000 0.00000 0.50000 0.00000) COL({1} {2} {3})", line, Colors[vertex_0.colorindex], Colors[vertex_1.colorindex], Colors[vertex_2.colorindex]);

            return line;
        }

        private static void StartObj(string line)
        {

            writer.Write("Object \"");
            writer.Write(line.Replace("Fragment: ", ""));
            writer.WriteLine("\" {");
            writer.WriteLine(OBJHEADER);
            // The lists are cleared per fragment, so IDs restart at zero in every fragment.
            Vertice.Clear();
            Positions.Clear();
            Colors.Clear();
            // objpos is reset so a fragment without a "pos:" line is not shifted by the previous
            // fragment's offset.
            objpos.SetPosition(0, 0, 0);

        }

        /// <summary>
        /// parses vertices. assumes that the position and color are in the correct order
        /// </summary>
        /// <param name="line">string of the vertice line</param>
        private static string ParseVertex(String line)
        {
            line = GetLineValues(line);
            // Together with the next replace, runs of up to six spaces collapse to one, so the
            // Split yields clean fields.
            line = line.Replace("   ", " ");
            line = line.Replace("  ", " ");

            string[] strs = line.Split(' ');
            Vertex _vertex = new Vertex();

            int index = int.Parse(strs[0]);
            // The position ID indexes Positions, which must already be filled by the Positions
            // section of this fragment.
            _vertex.pos = (Position)Positions[index];
            // The colour ID is stored, not resolved. ParseFace looks it up in Colors later.
            _vertex.colorindex = Convert.ToInt32(strs[1]);

            Vertice.Add(_vertex);
            writer.WriteLine(String.Format(CultureInfo.InvariantCulture, "\t\t{0}  {1}  {2}", _vertex.pos.X, _vertex.pos.Y, _vertex.pos.Z));
            return line;
        }

        /// <summary>
        /// returns after ':'
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        private static string GetLineValues(string line)
        {
            int index = line.IndexOf(":");
            // When there is no ':', IndexOf returns -1 and the whole line is returned trimmed.
            line = line.Substring(index + 1, line.Length - index - 1);
            line = line.Trim();
            return line;
        }


        /// <summary>
        /// parsers color and stores it in an arraylist
        /// </summary>
        /// <param name="line">string of the color line</param>
        private static string ParseColor(String line)
        {
            line = GetLineValues(line);

            string[] strs = line.Split(' ');

            // The colour is packed as R + G*0x100 + B*0x10000 with alpha forced to 0xFF000000. For
            // example, "255 0 0" gives 0xFF0000FF (4278190335), and "0 0 255" gives 0xFFFF0000.
            long color = Convert.ToInt64(strs[0]) + Convert.ToInt64(strs[1]) * 0x100 + Convert.ToInt64(strs[2]) * 0x10000 + 0xFF000000;
   
            Colors.Add(color);
            return line;
        }

        /// <summary>
        /// parses the positions and adds the fragment position offset to the read position
        /// stores them in an arraylist
        /// </summary>
        /// <param name="line">string of position line</param>
        private static string ParsePosition(String line)
        {
            
            line = GetLineValues(line);
            line = line.Replace("   ", " ");
            line = line.Replace("  ", " ");

            string[] strs = line.Split(' ');
            Position pos = new Position();
            pos.X = Convert.ToDouble(strs[0], CultureInfo.InvariantCulture) + objpos.X;
            pos.Y = Convert.ToDouble(strs[1], CultureInfo.InvariantCulture) + objpos.Y;
            pos.Z = Convert.ToDouble(strs[2], CultureInfo.InvariantCulture) + objpos.Z;
            Positions.Add(pos);
            return line;
        }



    }

    class Vertex
    {
        public Position pos;
        public int colorindex;
    }

    class Position
    {
        public double X;
        public double Y;
        public double Z;

        public Position()
        {
            this.X = 0;
            this.Y = 0;
            this.Z = 0;
        }

        public Position(double x, double y, double z)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;

        }

        public void SetPosition(double x, double y, double z)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;

        }


    }
}
