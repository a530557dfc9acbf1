/*
 * Runs Parser over fixed HTML and checks two outputs: the per-source tables in ExtructedFields,
 * keyed by names such as "json", "tableh" and "urls", and the Value column that ProcessDoc fills
 * in a fields table from line-based formulas. The helpers feed that flow: Fields builds the
 * Field/Formula/Value table, Run constructs a Parser and calls ProcessDoc with a domain, and Rows
 * and Value flatten the results into strings. Other tests cover matching a URL to a fields table
 * through FieldsMatch page groups, pairing labels in horizontal tables, and building the JSON
 * tree. The Trulia test serves its transfer links from a loopback TransferSite.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using HtmlAgilityPack;
using Newtonsoft.Json;
using TELVENOR.Engine;
using Xunit;

namespace TELVENOR.Engine.Tests
{
    public class ParserTests
    {
        /// <summary>
        /// The page mixes every source: a JSON object in a script, a function with no string
        /// assignment, a string var, a CSS background url, a two-row label table, one input with id
        /// and type and one with only a name, and anchors that include a duplicate and an off-site
        /// link with a query.
        /// </summary>
        const string Page = @"<html><head>
<script>var listing = {""price"": 250000, ""mls"": -1, ""address"": {""city"": ""Austin""}, ""tags"": [""new""]};</script>
<script>function go() { return 1; }</script>
<script>var agent = ""Ann Smith"";</script>
</head><body style=""background: url(/img/bg.png)"">
<h1>Sunny house</h1>
<table><tr><td>Bedrooms</td><td>3</td></tr><tr><td>Price</td><td>$1,250.00</td></tr></table>
<form><input id=""zip"" type=""text"" value=""78701""><input name=""q"" value=""hidden""></form>
<img src=""/img/front.jpg""><a href=""/homes/1"">One</a><a href=""https://other.com/homes/2?x=1"">Two</a><a href=""/homes/1"">Again</a>
</body></html>";

        /// <summary>
        /// Arguments alternate between field name and formula, and every Value starts as "". An odd
        /// count makes the index i + 1 throw.
        /// </summary>
        static DataTable Fields(params string[] fieldAndFormula)
        {
            var t = new DataTable("Fields");
            t.Columns.Add("Field");
            t.Columns.Add("Formula");
            t.Columns.Add("Value");
            for (var i = 0; i < fieldAndFormula.Length; i += 2)
                t.Rows.Add(fieldAndFormula[i], fieldAndFormula[i + 1], "");
            return t;
        }

        /// <summary>
        /// The domain is the host that relative links are resolved against, as the images and urls
        /// expectations show.
        /// </summary>
        static Parser Run(DataTable fields, string html, string domain = "www.example.com")
        {
            var p = new Parser(html);
            p.ProcessDoc(fields, html, domain);
            return p;
        }

        /// <summary>
        /// Each row's columns are joined with " = ", so a fields row reads "Field = Formula =
        /// Value".
        /// </summary>
        static string[] Rows(DataTable t)
        {
            return t.Rows.Cast<DataRow>().Select(r => string.Join(" = ", r.ItemArray)).ToArray();
        }

        static string Value(DataTable fields, string field)
        {
            // Indexing [0] throws when no row has that field name.
            return fields.Select("Field='" + field + "'")[0]["Value"].ToString();
        }

        [Fact]
        public void ProcessDoc_ExtractsEveryKindOfField()
        {
            // ProcessDoc fills ExtructedFields even when the fields table has no rows.
            var p = Run(Fields(), Page);

            // Only scalar JSON leaves become rows, so the "tags" array gives none. Each object
            // level shows in the path as ".{}".
            Assert.Equal(new[] { ".JSON.{}.price = 250000", ".JSON.{}.mls = -1", ".JSON.{}.address.{}.city = Austin" }, Rows(p.ExtructedFields["json"]));
            Assert.Equal(new[] { @"{""price"": 250000, ""mls"": -1, ""address"": {""city"": ""Austin""}, ""tags"": [""new""]}" }, Rows(p.ExtructedFields["jsonStrings"]));
            Assert.Equal(new[] { "Bedrooms = 3", "Price = $1,250.00" }, Rows(p.ExtructedFields["tableh"]));
            // Only the input with id and type is listed. The name-only input gives no row.
            Assert.Equal(new[] { "input_zip_text_- = 78701" }, Rows(p.ExtructedFields["formfields"]));
            Assert.Equal(new[] { "agent = Ann Smith" }, Rows(p.ExtructedFields["javascript"]));
            // The CSS background url is collected with the img src, and both are made absolute
            // with http and the domain.
            Assert.Equal(new[] { "img = http://www.example.com/img/bg.png", "img = http://www.example.com/img/front.jpg" }, Rows(p.ExtructedFields["images"]));
            // The duplicate /homes/1 appears once, and the off-site link loses its query string.
            Assert.Equal(new[] { "url = http://www.example.com/homes/1", "url = https://other.com/homes/2" }, Rows(p.ExtructedFields["urls"]));
        }

        [Fact]
        public void Formulas_ReadEachExtractedSource()
        {
            // Each formula line reads "source: argument", with lines separated by \r\n.
            var f = Fields(
                "Title", "xpath: //h1\r\nxpath: //h1",
                "City", "json: .JSON.{}.address.{}.city\r\njson: .JSON.{}.mls",
                "Zip", "formfields: input_zip_text_-",
                "Beds", "tableh: Bedrooms",
                "Agent", "javascript: agent",
                "Photo", "images: front",
                "Link", "urls: other\\.com",
                "Price", "tableh: Price\r\nmodule: number");
            Run(f, Page);

            Assert.Equal("Sunny house\r\n", Value(f, "Title"));
            // The second json line, which would match -1, adds nothing once the first has matched.
            Assert.Equal("Austin\r\n", Value(f, "City"));
            Assert.Equal("78701\r\n", Value(f, "Zip"));
            // Values from tableh, javascript, default and module carry no trailing \r\n, unlike
            // the xpath, json, formfields, images and urls results.
            Assert.Equal("3", Value(f, "Beds"));
            Assert.Equal("Ann Smith", Value(f, "Agent"));
            Assert.Equal("http://www.example.com/img/front.jpg\r\n", Value(f, "Photo"));
            Assert.Equal("https://other.com/homes/2\r\n", Value(f, "Link"));
            // The number module turns "$1,250.00" into "1250.00" by dropping the symbol and the
            // thousands comma.
            Assert.Equal("1250.00", Value(f, "Price"));
        }

        [Fact]
        public void Formulas_RegexpDefaultAndDateModule()
        {
            var html = "<h1>Sunny house</h1><p>2020-06-01</p><p>3 days ago</p><p>Listed on 03/15/2024 by owner</p>";
            var f = Fields(
                "Words", "regexp: <h1>([^<]+)</h1>\r\nregexp: (h\\w+)",
                "Broken", "regexp: ([a-z",
                "Missing", "xpath: //h2\r\ndefault: n/a",
                "Built", "xpath: //p[1]\r\nmodule: date",
                "Age", "xpath: //p[2]\r\nmodule: date",
                "Listed", "xpath: //p[3]\r\nmodule: date");
            Run(f, html);

            // The second regexp runs on the first one's capture "Sunny house", not on the page, so
            // (h\w+) keeps "house" rather than the "h1" it would find in the HTML.
            Assert.Equal("house\r\n", Value(f, "Words"));
            // An invalid pattern leaves Value empty instead of failing ProcessDoc.
            Assert.Equal("", Value(f, "Broken"));
            Assert.Equal("n/a", Value(f, "Missing"));
            Assert.Equal("2020-06-01 00:00:00", Value(f, "Built"));
            // Only the date part is compared, because "3 days ago" is counted back from the
            // current time.
            Assert.StartsWith(DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd"), Value(f, "Age"));
            // The month-first date is found inside the surrounding text.
            Assert.Equal("2024-03-15 00:00:00", Value(f, "Listed"));
        }

        [Fact]
        public void Trulia_SourceListsEachTransferLinkAndWhereItLands()
        {
            // Disposing the site closes its listener once the test ends.
            using (var site = new TransferSite())
            {
                var html = "<a href=\"" + site.Root + "transfer.php?to=" + site.Root + "agent/ann\">MLS listing</a>"
                    + "<a href=\"" + site.Root + "transfer.php?to=" + site.Root + "office/2\">Office</a>";
                // Each link contributes its text and then the address its transfer link points to,
                // each on a line ending in \r\n.
                var expected = "MLS listing\r\n" + site.Root + "agent/ann\r\nOffice\r\n" + site.Root + "office/2\r\n";

                var existing = Fields("Source", "default: none");
                // On this domain, the existing Source row's Value is replaced while its Formula
                // stays as written.
                Run(existing, html, "www.trulia.com");
                Assert.Equal(new[] { "Source = default: none = " + expected }, Rows(existing));

                var missing = Fields();
                Run(missing, html, "www.trulia.com");
                // When the table has no Source row, one is added with an empty formula.
                Assert.Equal(new[] { "Source =  = " + expected }, Rows(missing));
            }
        }

        [Fact]
        public void FieldsForURL_FollowsPageGroups()
        {
            var project = new DataSet();
            var match = project.Tables.Add("FieldsMatch");
            match.Columns.Add("pagegroup");
            match.Columns.Add("regexp");
            // The "Items Page" group maps to the table "Fields", and other groups map to "Fields_"
            // plus their name, so "Search" maps to "Fields_Search".
            match.Rows.Add("Items Page", "/homes/");
            match.Rows.Add("Search", "/search\\?");
            project.Tables.Add(Fields());
            project.Tables.Add("Fields_Search");
            var other = new DataSet();
            other.Tables.Add("FieldsMatch").Columns.Add("pagegroup");
            other.Tables["FieldsMatch"].Columns.Add("regexp");

            Assert.Same(project.Tables["Fields"], Parser.GetFieldsForURL("https://www.example.com/homes/1", project));
            Assert.Same(project.Tables["Fields_Search"], Parser.GetFieldsForURL("https://www.example.com/search?q=1", project));
            Assert.Null(Parser.GetFieldsForURL("https://www.example.com/about", project));

            DataSet found = null;
            // The first project's FieldsMatch has no rows, so it is passed over. The second
            // project matches, and the ref argument is set to it.
            Assert.Same(project.Tables["Fields_Search"], Parser.GetProjectForURL("https://www.example.com/search?q=1", new List<DataSet> { other, project }, ref found));
            Assert.Same(project, found);
            found = other;
            // When no project matches, the result is null and the ref argument keeps its earlier
            // value.
            Assert.Null(Parser.GetProjectForURL("https://www.example.com/about", new List<DataSet> { project }, ref found));
            Assert.Same(other, found);
        }

        [Fact]
        public void HorizontalTables_PairLabelsWithinEachTable()
        {
            var doc = new HtmlDocument();
            // The blank cell between Beds and 3 is skipped, the long label gives no row, a label
            // and value in separate tables are not paired, and header cells pair like body cells.
            doc.LoadHtml("<table><tr><td>Beds</td><td></td><td>3</td></tr><tr><td>Total living area in square feet</td><td>1800</td></tr></table>"
                + "<table><tr><td>Baths</td></tr></table><table><tr><td>2</td></tr></table>"
                + "<table><thead><tr><th>Year</th><th>1999</th></tr></thead><tbody><tr><td>Lot</td><td>0.2</td></tr></tbody></table>");
            Assert.Equal(new[] { "Beds = 3", "Year = 1999", "Lot = 0.2" }, Rows(TableParser.GetTablesValuesFromHTMLDocHorizontal(doc)));

            doc.LoadHtml("<p>No tables</p>");
            // With no tables, the result is an empty table rather than null.
            Assert.Empty(Rows(TableParser.GetTablesValuesFromHTMLDocHorizontal(doc)));
        }

        [Fact]
        public void JsonTree_FollowsTheJsonAndItsPaths()
        {
            var rows = new DataTable();
            rows.Columns.Add("Field");
            rows.Columns.Add("Value");
            // An object node is tagged "{", and each property's children sit one level below it. A
            // leaf shows "name :value" with its full path as the Tag and "Path:" plus the path as
            // its tooltip. Only scalar leaves write rows, so the array element "x" adds none.
            var root = new Parser("").newNode("JSON", JsonConvert.DeserializeObject("{\"a\": {\"b\": 1}, \"c\": [\"x\"]}"), "", rows);

            Assert.Equal("{", root.Tag);
            Assert.Equal(2, root.Nodes.Count);
            var a = root.Nodes[0].Nodes[0];
            Assert.Equal("a", a.Text);
            Assert.Equal("b :1", a.Nodes[0].Text);
            Assert.Equal(".JSON.{}.a.{}.b", a.Nodes[0].Tag);
            Assert.Equal("Path:.JSON.{}.a.{}.b", a.Nodes[0].ToolTipText);
            Assert.Equal("x", root.Nodes[1].Nodes[0].Nodes[0].Text);
            Assert.Equal(new[] { ".JSON.{}.a.{}.b = 1" }, Rows(rows));
        }
    }
}
