/*
 * Pulls candidate values out of one HTML page and fills a caller's field table by running
 * per-field formulas against them. ProcessDoc parses the page once and stores several extracted
 * tables in ExtructedFields under fixed keys. It then calls ResolveKnownFormulas, which walks
 * every field row, runs its Formula lines against the page and those stored tables, and writes the
 * result into the row's Value column. A last per-site step may overwrite the Source field by
 * following links over the network. The static methods pick the field table, and the project, that
 * apply to a URL by matching it against each dataset's FieldsMatch regexes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using HtmlAgilityPack;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Cliver;
using System.IO;
using System.Net;
using HtmlDocument = HtmlAgilityPack.HtmlDocument;

namespace TELVENOR.Engine
{
    public class Parser
    {
        /// <summary>
        /// Keyed by extractor name: json, tableh, formfields, javascript, jsonStrings, images and
        /// urls. The tables built in this class have Field and Value columns, except jsonStrings,
        /// which has a single nodes column. ResolveKnownFormulas reads these keys, so ProcessDoc
        /// must fill them first. Dictionary.Add throws on an existing key, so ProcessDoc can run
        /// only once per Parser.
        /// </summary>
        public Dictionary<string, DataTable> ExtructedFields = new Dictionary<string, DataTable>();


        public Parser(string DocumentText)
        {
        }

        public void ProcessDoc(DataTable tblFields, string DocumentText, string domain)
        {
            DataTable tblnodes;

            var ad = new HtmlDocument();
            ad.LoadHtml(DocumentText);
            // GetJsonTrees also fills tblnodes, through its out parameter, with the raw text of
            // each JSON candidate that parsed; that table is stored below under jsonStrings.
            ExtructedFields.Add("json", GetJsonTrees(DocumentText, out tblnodes, domain, ad));
            ExtructedFields.Add("tableh", GetHorizontalTables(DocumentText, domain, ad));
            ExtructedFields.Add("formfields", GetFormFields(DocumentText, domain, ad));
            ExtructedFields.Add("javascript", GetJavascriptFields(DocumentText, domain, ad));
            ExtructedFields.Add("jsonStrings", tblnodes);
            ExtructedFields.Add("images", GetImages(DocumentText, domain, ad));
            ExtructedFields.Add("urls", GetURLs(DocumentText, domain, ad));

            // Runs only after every extractor has stored its table, because formula lines look
            // those tables up by key.
            ResolveKnownFormulas(tblFields, DocumentText, domain);
        }

        private DataTable GetURLs(string DocumentText, string domain, HtmlDocument ad)
        {
            var regex = @"href=[""|']?(?:([^:/?#\s""']+):)?(?://([^/?#\s""']*))?([^?#\s""']*)(?:\?([^#""'>]*))?(?:#([^""]*))?";
           
            var values = new DataTable("urls");
            values.Columns.Add("Field");
            values.Columns.Add("Value");

            // Removing "/url?q=" lets redirect-wrapped links match as their target, and turning
            // "/&amp;sa=" into quote-space-quote ends the address before the wrapper's trailing
            // parameters.
            var rs = Regex.Matches(DocumentText.Replace("/url?q=","").Replace("/&amp;sa=", "\" \"") , regex);



          
            var seen = new List<String>();
            foreach (Match mm in rs)
            {
                Console.WriteLine(mm.Value);
                var s1 = "";
                // A missing scheme becomes http. A missing //host is replaced by domain exactly as
                // passed, with no slash added, so any trailing slash in domain is kept.
                if (mm.Groups[1].Captures.Count > 0)
                    s1 = mm.Groups[1].Captures[0].Value.Trim() + "://";
                else
                    s1 = "http://";

                if (mm.Groups[2].Captures.Count > 0)
                    s1 += mm.Groups[2].Captures[0].Value.Trim();
                else
                    s1 += domain;

                if (mm.Groups[3].Captures.Count > 0)
                    s1 += mm.Groups[3].Captures[0].Value.Trim();
                else
                    continue;

               

                // Duplicates are found by exact, case-sensitive comparison against a list, so each
                // check is linear in the number of addresses kept so far.
                if (seen.Contains(s1))
                    continue;
                else
                {
                    values.Rows.Add("url", s1);
                    seen.Add(s1);
                }
            }


            return values;



        }

        /// <summary>
        /// Finds any text in the page ending in .jpg, .gif, .png or .bmp, not only text inside
        /// attributes, and rebuilds it into an address the same way GetURLs does. The extension
        /// match is case-sensitive, so .JPG is not found, and query and fragment are not kept. Each
        /// distinct address becomes one row with Field img.
        /// </summary>
        private DataTable GetImages(string DocumentText, string domain, HtmlDocument ad)
        {

            var regex = @"[""|']?(?:([^:/?#\s""]+):)?(?://([^/?#\s""]*))?([^?#\s""]*\.(?:jpg|gif|png|bmp))(?:\?([^#]*))?(?:#(.*))?";

            var values = new DataTable("images");
            values.Columns.Add("Field");
            values.Columns.Add("Value");

            var rs = Regex.Matches(DocumentText, regex);
          


            var seen = new List<String>();
            foreach (Match mm in rs)
            {
                var s1 = "";
                if (mm.Groups[1].Captures.Count > 0)
                    s1 = mm.Groups[1].Captures[0].Value.Trim() + "://";
                else
                    s1 = "http://";

                if (mm.Groups[2].Captures.Count > 0)
                    s1 += mm.Groups[2].Captures[0].Value.Trim();
                else
                    s1 += domain;

                if (mm.Groups[3].Captures.Count > 0)
                    s1 += mm.Groups[3].Captures[0].Value.Trim();
                else
                    continue;

               

                // The src= and url( prefixes can be captured as part of the scheme or path, so
                // they are removed from the address before it is checked and stored.
                s1 = s1.Replace("src=\"", "");
                s1 = s1.Replace("src='", "");
                s1 = s1.Replace("url(","");
                if (seen.Contains(s1))
                    continue;
                else
                {
                    values.Rows.Add("img", s1);
                    seen.Add(s1);
                }
            }


            return values;



        }

        /// <summary>
        /// Looks in each script element for text shaped like JSON and keeps the pieces Json.NET can
        /// parse. Four shapes are tried: an object followed by a semicolon, an object passed alone
        /// in parentheses, an array assigned with = and ended by a semicolon, and the object
        /// argument of a dataSet.byKey('name', ...) call. Each parsed piece is flattened into
        /// path/value rows through newNode, and its raw text goes into tblnodes.
        /// </summary>
        public DataTable GetJsonTrees(string DocumentText, out DataTable tblnodes, string domain, HtmlDocument ad)
        {
            var results = ad.DocumentNode.SelectNodes("//script");

            var regex = @"(\{[^;]+\});|\(\s?({(.*?)(?!\};)\})\);|=\s?(\[[^;]+\]);|dataSet.byKey\('[^']+',\s?({.+?})(?:\);)";
          
            var values = new DataTable("Form Fields");
            values.Columns.Add("Field");
            values.Columns.Add("Value");
            tblnodes = new DataTable();
            tblnodes.Columns.Add("nodes");

            // HtmlAgilityPack returns null, not an empty collection, when no node matches, so a
            // page without scripts gives two empty tables. tblnodes is created before this check
            // so the out parameter is always set.
            if (results == null)
                return values;

            foreach (var res in results)
            {
                var rs = Regex.Matches(res.OuterHtml, regex);
                foreach (Match mm in rs)
                {
                    var s1 = "";
                    // Groups are tried in order from 1 to 5, and the first one that captured is
                    // used. Group 3 sits inside group 2, so when the parenthesised form matches,
                    // group 2 is taken with its braces.
                    if (mm.Groups[1].Captures.Count > 0)
                        s1 = mm.Groups[1].Captures[0].Value.Trim();
                    else if (mm.Groups[2].Captures.Count > 0)
                        s1 = mm.Groups[2].Captures[0].Value.Trim();
                    else if (mm.Groups[3].Captures.Count > 0)
                        s1 = mm.Groups[3].Captures[0].Value.Trim();
                    else if (mm.Groups[4].Captures.Count > 0)
                        s1 = mm.Groups[4].Captures[0].Value.Trim();
                    else if (mm.Groups[5].Captures.Count > 0)
                        s1 = mm.Groups[5].Captures[0].Value.Trim();
                    else
                        continue;

                    // Text that is not valid JSON throws here and is skipped, so one bad candidate
                    // does not stop the others in the same script.
                    try
                    {
                        var parsed = JsonConvert.DeserializeObject(s1);

                        newNode("JSON", parsed, "", values);

                        tblnodes.Rows.Add(s1);


                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// Collects simple name = value; assignments from script elements, one row per match,
        /// duplicates included. The name is up to 25 non-space characters, the value is up to 512
        /// characters without quotes or semicolons, and surrounding quotes are optional. For var
        /// price = "199"; the match starting at var fails, and the one starting at price gives the
        /// row price / 199.
        /// </summary>
        public DataTable GetJavascriptFields(string DocumentText, string domain, HtmlDocument ad)
        {
            var results = ad.DocumentNode.SelectNodes("//script");

            var regex = @"\b([^\s]{1,25})\b\s{0,3}=\s{0,3}[\b""']?([^""';]{1,512})\b[""']?\s{0,3};";

            var values = new DataTable("Form Fields");
            values.Columns.Add("Field");
            values.Columns.Add("Value");

            if (results == null)
                return values;
            
            foreach (var res in results)
            {
                var rs = Regex.Matches(res.OuterHtml, regex);
                foreach (Match mm in rs)
                {
                    values.Rows.Add(mm.Groups[1].Captures[0], mm.Groups[2].Captures[0]);
                }
            }
            return values;
        }

        /// <summary>
        /// Lists input elements that have an id, keyed by tag name, id, type and class joined with
        /// underscores, with a hyphen for each missing attribute. A missing value attribute also
        /// becomes a hyphen. For &lt;input id="q" type="text" value="abc"&gt; the row is
        /// input_q_text_- with value abc, and a formfields formula line must name that whole key.
        /// </summary>
        public DataTable GetFormFields(string DocumentText, string domain, HtmlDocument ad)
        {
            var results = ad.DocumentNode.SelectNodes("//input");



            var values = new DataTable("Form Fields");
            values.Columns.Add("Field");
            values.Columns.Add("Value");

            if (results == null)
                return values;

            foreach (var res in results)
            {
                if (res.Id != "")
                {
                    var val = res.GetAttributeValue("value", "-");
                    var type = res.GetAttributeValue("type", "-");
                    var cls = res.GetAttributeValue("class", "-");
                    values.Rows.Add(res.Name + "_" + res.Id + "_" + type + "_" + cls, val);
                }
            }

            return values;

        }

        /// <summary>
        /// The returned table is stored under tableh, and formula lines query it by its Field
        /// column and read its Value column.
        /// </summary>
        public DataTable GetHorizontalTables(string DocumentText, string domain, HtmlDocument ad)
        {
            return TableParser.GetTablesValuesFromHTMLDocHorizontal(ad);
        }

        /// <summary>
        /// Recursively builds a TreeNode for a parsed Json.NET value and, along the way, adds a row
        /// to tbl for every property whose value is a scalar. The row's Field is the dotted path of
        /// the names passed down: each object member adds a {} segment and each array element adds
        /// a [] segment. For {"items":[{"id":5}]} parsed under the name JSON, the row is
        /// .JSON.{}.items.[].{}.id with value 5. Scalars that sit directly inside arrays only set
        /// node text and add no row.
        /// </summary>
        public TreeNode newNode(string name, object a, string path, DataTable tbl)
        {
            var newtn = new TreeNode(name);
            path = path + "." + name;
            if (a == null)
            {
                newtn.Tag = "";
                return newtn;
            }
            // Dispatch uses the runtime type name; a type not listed returns the node with only
            // its name as text.
            var typeName = a.GetType().Name;
            switch (typeName)
            {
                case "JObject":
                    newtn.Tag = "{";
                    foreach (JToken aa in (JToken)a)
                    {
                        newtn.Nodes.Add(newNode("{}", aa.Value<object>(), path, tbl));

                    }



                    break;
                case "JProperty":
                    if (((JProperty)a).Value is JValue)
                    {

                        // A scalar property adds its name to the path here, while an object or
                        // array property adds its name through the recursive call below.
                        path = path + "." + ((JProperty)a).Name;

                        newtn.Tag = path;
                        newtn.ToolTipText = "Path:" + path;
                        newtn.Text = ((JProperty)a).Name + " :" + ((JProperty)a).Value;
                        tbl.Rows.Add(path, ((JProperty)a).Value);

                    }
                    else
                        newtn.Nodes.Add(newNode(((JProperty)a).Name, ((JProperty)a).Value, path, tbl));
                    break;
                case "JArray":
                    foreach (JToken aa in (JToken)a)
                    {
                        newtn.Nodes.Add(newNode("[]", aa.Value<object>(), path, tbl));

                    }

                    break;
                case "String":
                    newtn.Text = a.ToString() ?? "";
                    break;
                case "JValue":
                    newtn.Text = ((JValue)a).Value + "";

                    break;
            }
            return newtn;



        }

        /// <summary>
        /// Normalises date text to yyyy-MM-dd HH:mm:ss. It tries, in order, a culture-dependent
        /// DateTime.TryParse, a relative "N day" phrase, and DateTimeRoutines with US date order.
        /// Text that none of them accepts is returned unchanged.
        /// </summary>
        private string GetDate(string v)
        {
            DateTime fs;
            if (DateTime.TryParse(v, out fs))
            {
                return fs.ToString("yyyy-MM-dd HH:mm:ss");
            }
            // For "3+ days ago" the pattern captures 3, and the result is three days before the
            // current local time, with the time of day kept.
            var ff = @"(\d+)\+?\sday";
            var mn = Regex.Match(v, ff);
            if (mn.Groups[1].Captures.Count > 0)
            {
                return DateTime.Now.AddDays(-int.Parse(mn.Groups[1].Captures[0].Value)).ToString("yyyy-MM-dd HH:mm:ss");
            }
            DateTimeRoutines.ParsedDateTime dt;
            if (DateTimeRoutines.TryParseDate(v, DateTimeRoutines.DateTimeFormat.USA_DATE, out dt))
            {

                return dt.DateTime.ToString("yyyy-MM-dd HH:mm:ss");




            }
            return v;

        }

        /// <summary>
        /// Dollar signs become spaces and commas are removed before decimal.TryParse, which accepts
        /// surrounding whitespace. So "$1,250.00" gives 1250.00, with its scale kept. The fallback
        /// takes a number in front of " day", so "2.5 days" gives 2.5. Anything else is returned as
        /// the cleaned text, not as the original input.
        /// </summary>
        private string GetNumber(string v)
        {
            v = v.Replace("$", " ").Replace(",", "");
            decimal fs;
            if (decimal.TryParse(v, out fs))
            {
                return fs.ToString();
            }
            var ff = @"([\d|.]+)\+?\sday";
            var mn = Regex.Match(v, ff);
            if (mn.Groups[1].Captures.Count > 0)
            {
                if (decimal.TryParse(mn.Groups[1].Captures[0].Value, out fs))
                {
                    return fs.ToString();
                }



            }
            return v;




        }

        private void PostProcessDoc(DataTable tblFields, string DocumentText, string domain)
        {
            var s = domain.ToLower().Replace("www.", "").Replace(".com", "");


            switch (s)
            {
                case "trulia":
                   
                    {

                        // Only anchors with no nested tags match, because [^<] cannot cross a tag.
                        // The lookahead requires transfer.php somewhere in the opening tag or the
                        // link text.
                        var regex = @"<a [^<]+(?=transfer.php)[^<]+</a>";

                        // Unlike the GetURLs pattern, group 3 here wraps the query and fragment,
                        // so the requested address keeps its parameters.
                        var regex2 = @"href=[""|']?(?:([^:/?#\s""']+):)?(?://([^/?#\s""']*))?([^?#\s""']*(?:\?([^#""'>]*))?(?:#(.*))?)";

                        
                       var rs = Regex.Matches(DocumentText, regex);

                        var seen = new List<String>();
                        var sb = new System.Text.StringBuilder();
                        foreach (Match mm in rs)
                        {
                            var rs2 = Regex.Match(mm.Value, regex2);

                            var s1 = "";
                            if (rs2.Groups[1].Captures.Count > 0)
                                s1 = rs2.Groups[1].Captures[0].Value.Trim() + "://";
                            else
                                s1 = "http://";

                            if (rs2.Groups[2].Captures.Count > 0)
                                s1 += rs2.Groups[2].Captures[0].Value.Trim();
                            else
                                s1 += domain;

                            if (rs2.Groups[3].Captures.Count > 0)
                                s1 += rs2.Groups[3].Captures[0].Value.Trim();
                            else
                                continue;

                            if (seen.Contains(s1))
                                continue;
                            else
                            {
                                s1 = s1.Replace("src=\"", "");
                                s1 = s1.Replace("src='", "");
                                s1 = s1.Replace("url(", "");

                                // Each distinct address is requested synchronously, one at a time.
                                // ResponseUri gives the address after any redirects the request
                                // followed. A failed request throws out of this method and out of
                                // ResolveKnownFormulas.
                                var req = WebRequest.Create(s1);

                                var response = req.GetResponse();

                              
                               var resultUrl = response.ResponseUri.ToString();
                                response.Close();




                                // The label is the text between the first > and the next <, so <a
                                // href="...">Agent</a> gives Agent.
                                sb.Append(mm.Value.Split('>')[1].Split('<')[0] + "\r\n" + resultUrl + "\r\n");
                                seen.Add(s1);
                            }
                        }





                        // An existing Source row is overwritten. Otherwise a row is added with
                        // Source as its first value and the collected text as its third, so
                        // tblFields needs at least three columns.
                        if (tblFields.Select("field='Source'").Count() > 0)
                            tblFields.Select("field='Source'")[0]["Value"] = sb.ToString();
                        else
                            tblFields.Rows.Add("Source", "", sb.ToString());

                    }
                    



                    break;
                default:
                    return;

            }

        }


        /// <summary>
        /// Returns the field table for the first FieldsMatch row, in row order, whose regexp
        /// matches url and whose table exists. That table is Fields_ plus the page group, or Fields
        /// when the page group is Items Page; for pagegroup Search it is Fields_Search. A matching
        /// row with no such table is passed over, null means no row led to a table, and an invalid
        /// regexp makes Regex.IsMatch throw.
        /// </summary>
        public static DataTable GetFieldsForURL(string url, DataSet dspoject)
        {
            DataTable result = null;



            var fieldsMatch = dspoject.Tables["FieldsMatch"];

            foreach (DataRow dd in fieldsMatch.Rows)
            {
                var pagegroup = dd["pagegroup"].ToString();
                var regex = dd["regexp"].ToString();


                if (Regex.IsMatch(url, regex))
                {
                    foreach (DataTable dt in dspoject.Tables)
                    {
                        if ((dt.TableName == "Fields_" + pagegroup) || (dt.TableName == "Fields" && pagegroup == "Items Page"))
                        {
                            result = dt;
                            break;
                        }
                    }




                }
                if (result != null)
                {
                    break;
                }

            }
            return result;

        }

        /// <summary>
        /// Runs the same search over each project in list order and stops at the first table found.
        /// dspoject is set only on success, so on a null result it keeps the caller's value.
        /// </summary>
        public static DataTable GetProjectForURL(string url, List<DataSet> Projects, ref DataSet dspoject)
        {
            DataTable result = null;


            foreach (var project in Projects)
            {

                var fieldsMatch = project.Tables["FieldsMatch"];

                foreach (DataRow dd in fieldsMatch.Rows)
                {
                    var pagegroup = dd["pagegroup"].ToString();
                    var regex = dd["regexp"].ToString();


                    if (Regex.IsMatch(url, regex))
                    {
                        foreach (DataTable dt in project.Tables)
                        {
                            if ((dt.TableName == "Fields_" + pagegroup) || (dt.TableName == "Fields" && pagegroup == "Items Page"))
                            {
                                dspoject = project;
                                result = dt;
                                break;
                            }
                        }




                    }
                    if (result != null)
                    {
                        break;
                    }

                }
                if (result != null)
                {
                    break;
                }
            }
            return result;

        }

        /// <summary>
        /// Reduces text to lowercase letters and digits for loose duplicate checks, so "Hello,
        /// World!" and "hello world" both give helloworld. Text with none of these gives an empty
        /// string, which every string contains, so such a value always counts as already present.
        /// </summary>
        private static string HashString(string s)
        {
            return Regex.Replace(s.ToLower(), "[^a-z0-9]", "");
        }

        /// <summary>
        /// Rebuilds every field's Value from scratch: each row is cleared, then the lines of its
        /// Formula run in order against the page and the ExtructedFields tables. Collecting lines
        /// append to the value, a module line reshapes what is already there, and a regexp line
        /// after the first line filters it, so line order decides the result. The method parses its
        /// own copy of the page and needs ExtructedFields filled by ProcessDoc.
        /// </summary>
        public void ResolveKnownFormulas(DataTable tblFields, string DocumentText, string domain)
        {
            var ad = new HtmlDocument();
            ad.LoadHtml(DocumentText);



            foreach (DataRow r in tblFields.Rows)
            {
                r["Value"] = "";


                var rule = r["Formula"].ToString();
                if (!string.IsNullOrEmpty(rule))
                {
                    var defaultValue = "";
                    var lineNumber = 0;
                    // A formula is a list of "type: argument" lines applied in order, all
                    // appending to the same value.
                    foreach (var line in rule.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        lineNumber++;
                        // Type is the text before the first colon, and argument is the text after
                        // the first ": ", so "xpath: //h1" gives xpath and //h1. Without ": ",
                        // IndexOf returns -1 and argument becomes the line minus its first
                        // character.
                        var argument = line.Substring(line.IndexOf(": ") + 2);
                        var type = line.Split(':')[0];

                        switch (type)
                        {

                            case "default":
                                // Only remembered here; it is used after the loop, when the
                                // collected value is empty.
                                defaultValue = argument;
                                break;

                            case "module":

                                // Works on what earlier lines collected, so it belongs after them.
                                // After an xpath line collects "$1,250" plus a line break, module:
                                // number turns it into 1250. Other arguments leave the value
                                // unchanged.
                                var collected = r["Value"].ToString();
                                switch (argument)
                                {
                                    case "date":
                                        r["Value"] = GetDate(collected);


                                        break;
                                    case "number":
                                        r["Value"] = GetNumber(collected);
                                        break;

                                }


                                break;

                            case "xpath":
                                // A null result means nothing matched, and continue then moves on
                                // to the next formula line.
                                var results = ad.DocumentNode.SelectNodes(argument);

                                if (results == null) continue;
                                foreach (var res in results)
                                {
                                    // An element with no inner text falls back to its inner HTML.
                                    // Double line breaks are then collapsed once, each remaining
                                    // CRLF becomes <br/>, and one CRLF ends the value.
                                    var value = res.InnerText;
                                    if (res.InnerText == "")
                                        value = res.InnerHtml;

                                    value = value.Replace("\r\n\r\n", "\r\n").Replace("\r\n", "<br/>") + "\r\n";

                                   


                                    // A node whose letters and digits already appear in the
                                    // collected value is skipped, ignoring case, spaces and
                                    // punctuation.
                                    if ((HashString(r["Value"].ToString()).Contains(HashString(value)))) continue;

                                    r["Value"] += value;






                                }
                                
                                break;

                            case "json":

                                // Single quotes are doubled for the DataTable.Select filter
                                // syntax. The argument must equal a full path built by newNode,
                                // and every row with that path is considered, such as repeated
                                // array elements.
                                var drd = ExtructedFields["json"].Select("Field='" + argument.Replace("'", "''") + "'");

                                if (drd.Count() > 0)
                                {
                                    foreach (var res in drd)
                                    {
                                        var value = res["Value"].ToString().Replace("\r\n\r\n", "\r\n").Replace("\r\n", "<br/>") + "\r\n";

                                        if (HashString(r["Value"].ToString()).Contains(HashString(value))) continue;
                                        // A value of -1 is dropped once something has already been
                                        // collected.
                                        if (r["Value"].ToString().Trim().Replace("\r\n", "").Trim() != "" && value.Trim().Replace("\r\n", "").Trim() == "-1")
                                            continue;

                                        r["Value"] += value;
                                    }
                                }


                                break;

                            case "formfields":

                                var dr = ExtructedFields["formfields"].Select("Field='" + argument.Replace("'", "''") + "'");

                                if (dr.Count() > 0)
                                {
                                    foreach (var res in dr)
                                    {





                                        var value = res["Value"].ToString().Replace("\r\n\r\n", "\r\n").Replace("\r\n", "<br/>") + "\r\n";

                                        if (HashString(r["Value"].ToString()).Contains(HashString(value))) continue;

                                        r["Value"] += value;
                                    }
                                }



                                break;

                            case "tableh":

                                // Only the first matching row is used. Its normalised form decides
                                // whether it is a duplicate, but the raw value is appended,
                                // without the <br/> conversion or a trailing line break.
                                var dr1 = ExtructedFields["tableh"].Select("Field='" + argument.Replace("'", "''") + "'");

                                if (dr1.Count() > 0)
                                {




                                    var value = dr1[0]["Value"].ToString().Replace("\r\n\r\n", "\r\n").Replace("\r\n", "<br/>") + "\r\n";
                                    if (HashString(r["Value"].ToString()).Contains(HashString(value))) continue;
                                    r["Value"] += dr1[0]["Value"].ToString();
                                }


                                break;

                            case "javascript":

                                // Works like tableh: only the first matching assignment is used,
                                // and its raw value is appended.
                                var dr2 = ExtructedFields["javascript"].Select("Field='" + argument.Replace("'", "''") + "'");

                                if (dr2.Count() > 0)
                                {




                                    var value = dr2[0]["Value"].ToString().Replace("\r\n\r\n", "\r\n").Replace("\r\n", "<br/>") + "\r\n";

                                    if (HashString(r["Value"].ToString()).Contains(HashString(value))) continue;

                                    r["Value"] += dr2[0]["Value"].ToString();
                                }


                                break;

                            case "images":
                            case "urls":

                                // The argument is a case-insensitive regex tested against each
                                // stored address, and every address it matches is appended on its
                                // own line. An invalid pattern throws inside the try, so nothing
                                // is added for it.
                                foreach (DataRow res in ExtructedFields[type].Rows)
                                {


                                    var options = RegexOptions.IgnoreCase | RegexOptions.Multiline;
                                    Regex regex = null;
                                    var txt = res["Value"].ToString();
                                    var b = false;
                                    try
                                    {
                                        regex = new Regex(argument, options);

                                        b = regex.IsMatch(txt);


                                    }
                                    catch (Exception e)
                                    {

                                    }


                                    if (b)
                                        r["Value"] += res["Value"].ToString() + "\r\n";


                                }



                                break;

                            case "regexp":

                                var options1 = RegexOptions.IgnoreCase | RegexOptions.Multiline;


                                Regex regex1 = null;





                                var val = DocumentText;




                                if (lineNumber > 1)
                                {
                                    val = r["Value"].ToString();
                                    r["Value"] = "";
                                }
                                MatchCollection mm = null;

                                try
                                {
                                    regex1 = new Regex(argument, options1);
                                    mm = regex1.Matches(val);
                                }
                                catch (Exception e)
                                {

                                }


                                if (mm != null)
                                    foreach (Match m in mm)
                                    {
                                        // Group 0, the whole match, is skipped, so a pattern
                                        // without capture groups adds nothing. Each non-empty
                                        // group is appended unless the value already contains it,
                                        // ignoring case.
                                        for (var i = 1; i < m.Groups.Count; i++)
                                        {
                                            if (m.Groups[i].Value.ToLower().Trim() != "" && !r["Value"].ToString().Trim().ToLower().Contains(m.Groups[i].Value.ToLower()))
                                                r["Value"] += m.Groups[i].Value + "\r\n";
                                        }

                                    }







                                break;

                                default:
                                    break;

                        }
                    }
                    if (r["Value"] == "")
                        r["Value"] = defaultValue;



                }










            }


            // Runs once after every field has been resolved, so the Source value it writes
            // replaces whatever the Source formula produced.
            PostProcessDoc(tblFields, DocumentText, domain);
        }

    }
}
