/*
 * Harvests OPAC records into a SQL Server table. It takes a search URL and a database id from the
 * command line and builds a connection string from a settings file. It then reads one absolute URL
 * per line from a document list, fetches and converts each record through OpacMetadataRepository,
 * and inserts the URL with the record XML. Status goes to standard output as a code line followed
 * by a message: 1 for success, 2 for argument, settings or list errors, and 3 for failures while
 * storing a record.
 */
using System.IO;
using System;
using System.Linq;
using LibraryDB;
using Solverel.Vivaldi.Library;
using System.Data.SqlClient;

namespace OpacHarvester
{
    class Program
    {
        const String path = "docLists/opac.txt";
        const String settingsPath = "settings/connection.txt";
        const String connStringFormat = "Data Source={0};Initial Catalog={1};User ID={2};Password={3}";

        static void Main(string[] args)
        {

            // Exactly two arguments are required: the OPAC search URL first and the database id
            // second. Any other count prints code 2 and exits.
            if (args.Count() == 2)
            {

                var opacUrl = args[0];
                var opacBase = args[1];
                // Declared outside the loop so the outer catch can print the list line that was
                // being processed when the failure happened.
                String line = null;


                var opacRepo = new OpacMetadataRepository(new Uri(opacUrl), opacBase, new OpacUriTransform());

                //Load Connection settings
                //setting[0] - ip addr
                //setting[1] - DB name
                //setting[2] - UserName
                //setting[3] - Password
                String connString = null;
                try
                {
                    using (var sr = new StreamReader(settingsPath))
                    {
                        var condition = true;
                        String tmp = null;

                        // Skips leading lines that start with #. If the file ends first, ReadLine
                        // returns null, StartsWith throws, and the catch reports code 2.
                        while (condition)
                        {
                            tmp = sr.ReadLine();
                            if (!tmp.StartsWith("#"))
                                condition = false;
                        }

                        // The first non-comment line is the server, and the next three lines are
                        // taken in order with no further comment skipping.
                        var server = tmp;
                        var database = sr.ReadLine();
                        var userName = sr.ReadLine();
                        var password = sr.ReadLine();
                        connString = String.Format(connStringFormat, server, database, userName, password);
                    }
                }
                catch (Exception e)
                {
                    Console.Out.WriteLine("2");
                    Console.Out.WriteLine(e.Message);
                    return;
                }

                using SqlConnection conn = new SqlConnection(connString);
                try
                {
                    using (var sr = new StreamReader(path))
                    {
                        while (!sr.EndOfStream)
                        {
                            line = sr.ReadLine();
                            // A malformed URL or a failed fetch or parse throws here, outside the
                            // inner try, so it is reported as code 2 with the line. A null result
                            // instead fails at ToString below and yields code 3.
                            var doc = opacRepo.GetByUrl(new Uri(line));
                            try
                            {
                                // The connection is opened and closed for every record; if an
                                // insert fails it is closed when the program returns.
                                conn.Open();
                                using (SqlCommand cmd = new SqlCommand("INSERT INTO [dbo].[Document]([protocol_id],[url],[xml])  VALUES(3,@url,@xml)", conn))
                                {
                                    cmd.Parameters.AddWithValue("@url", line);
                                    cmd.Parameters.AddWithValue("@xml", doc.ToString());
                                    cmd.ExecuteNonQuery();
                                }
                                // Closing before the next iteration is required because Open
                                // throws on a connection that is already open.
                                conn.Close();
                            }
                            catch (Exception e)
                            {
                                Console.Out.WriteLine("3");
                                Console.Out.WriteLine(e.Message);
                                return;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.Out.WriteLine("2");
                    Console.Out.WriteLine(e.Message + " | " + line);
                    return;
                }
                // Printed only after every line of the list has been stored.
                Console.Out.WriteLine("1");
            }
            else
            {
                Console.Out.WriteLine("2");
                Console.Out.WriteLine("Wrong number of arguments");

            }

        }
    }
}
