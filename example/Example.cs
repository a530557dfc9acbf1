using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace TELVENOR.Engine
{
    /// <summary>
    /// Example.exe page.html url project.xml [project.xml...]: resolves the fields of the first
    /// project that has a fields table for the address, and prints them and the extracted tables.
    /// </summary>
    public class Example
    {
        public static int Main(string[] args)
        {
            var projects = new List<DataSet>();
            for (var i = 2; i < args.Length; i++)
            {
                var ds = new DataSet();
                ds.ReadXml(args[i]);
                projects.Add(ds);
            }

            DataSet project = null;
            var fields = Parser.GetProjectForURL(args[1], projects, ref project);
            if (fields == null)
            {
                Console.WriteLine("No project has fields for " + args[1]);
                return 1;
            }

            var html = File.ReadAllText(args[0]);
            var parser = new Parser(html);
            parser.ProcessDoc(fields, html, new Uri(args[1]).Host);

            foreach (DataRow r in fields.Rows)
                Console.WriteLine(r["Field"] + ": " + r["Value"].ToString().TrimEnd());
            foreach (var t in parser.ExtructedFields)
                foreach (DataRow r in t.Value.Rows)
                    Console.WriteLine(t.Key + ": " + string.Join(" = ", r.ItemArray));
            return 0;
        }
    }
}
