/*
 * Tests XMLDigitalSignatures and XMLUtils against small XML files and documents built in memory.
 * The signature tests write a temporary file with two RESULT_SET rows, sign a single row (index 0
 * or up) or the whole document (index -1), then check the return codes and the report text from
 * verification. The XMLUtils tests parse COMMAND strings and save ParamObject instances to XML and
 * load them back. Each signing test makes its own file with a fresh Guid in its name, so tests
 * never share state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml;
using NorleriaDefines;
using Xunit;

/// <summary>A parameter class declared outside any namespace.</summary>
public class Unscoped : ParamObject
{
    /// <summary>
    /// Settings.Box uses this type, so the save and load round trip also covers a type whose full
    /// name has no namespace part.
    /// </summary>
    [Param] public int Size;
}

namespace TaldaZo.Tests
{
    public class XmlTests
    {
        private static string RowsFile()
        {
            // The Guid keeps tests that run in parallel from writing the same temporary file.
            string path = Path.Combine(Path.GetTempPath(), "taldazo-rows-" + Guid.NewGuid() + ".xml");
            // There are two rows, at index 0 (value 1.5) and index 1 (value 2.5), so index 2 is
            // the first index past the end.
            File.WriteAllText(path, "<DOCUMENT><RESULT_SET><VALUE>1.5</VALUE></RESULT_SET>" +
                "<RESULT_SET><VALUE>2.5</VALUE></RESULT_SET></DOCUMENT>");
            return path;
        }

        [Fact]
        public void SignedRowAndDocumentVerify()
        {
            string path = RowsFile();
            var date = new DateTime(2026, 3, 4, 5, 6, 7);
            // Signs row 1, the second RESULT_SET, leaving row 0 unsigned for the check below.
            Assert.Equal(DSigRtnCodes.Success, XMLDigitalSignatures.SignXMLRow(path, 1, XMLDigitalSignatures.DEF_XMLTAGNAME, "Ann", date, "Approved"));

            string text;
            Assert.Equal(DSigRtnCodes.Success, XMLDigitalSignatures.VerifyXMLRow(path, 1, XMLDigitalSignatures.DEF_XMLTAGNAME, true, out text));
            Assert.Contains("The digital signature is valid.", text);
            Assert.Contains("File: " + path, text);
            Assert.Contains("Signed by: Ann", text);
            Assert.Contains("Reason: Approved", text);

            // Signing a row also leaves a document-wide signature, which index -1 verifies, and it
            // carries the fixed tamper-proof user and reason rather than the row's signer.
            Assert.Equal(DSigRtnCodes.Success, XMLDigitalSignatures.VerifyXMLRow(path, -1, XMLDigitalSignatures.DEF_XMLTAGNAME, false, out text));
            Assert.Contains("Signed by: " + XMLDigitalSignatures.USERNAME_TAMPER_PROOF, text);
            Assert.Contains("Reason: " + XMLDigitalSignatures.REASON_TAMPER_PROOF, text);

            // Row 0 was never signed, so verification reports no signature instead of success.
            Assert.Equal(DSigRtnCodes.InvalidSignature, XMLDigitalSignatures.VerifyXMLRow(path, 0, XMLDigitalSignatures.DEF_XMLTAGNAME, false, out text));
            Assert.Equal("No digital signature was found.", text.Trim());
            // Only the shape of the offset is checked, because its value depends on the time zone
            // of the machine running the test.
            Assert.Matches(@"^\(GMT[+-]\d\d:\d\d\)$", XMLDigitalSignatures.GetGTMStr(date));
        }

        [Fact]
        public void ChangedSignedRowFailsVerification()
        {
            string path = RowsFile();
            XMLDigitalSignatures.SignXMLRow(path, 0, XMLDigitalSignatures.DEF_XMLTAGNAME, "Ann", DateTime.Now, "Approved");
            // Editing the signed row's text after signing must break both its own signature and
            // the document-wide one.
            File.WriteAllText(path, File.ReadAllText(path).Replace("<VALUE>1.5</VALUE>", "<VALUE>9.5</VALUE>"));

            string text;
            Assert.Equal(DSigRtnCodes.FileChangedSinceLastSignature, XMLDigitalSignatures.VerifyXMLRow(path, 0, XMLDigitalSignatures.DEF_XMLTAGNAME, false, out text));
            Assert.Contains("The data has changed since it was signed.", text);
            Assert.Equal(DSigRtnCodes.FileChangedSinceLastSignature, XMLDigitalSignatures.VerifyXMLRow(path, -1, XMLDigitalSignatures.DEF_XMLTAGNAME, false, out text));
        }

        [Fact]
        public void HtmlDocumentSignedAgainKeepsOneValidSignature()
        {
            string path = Path.Combine(Path.GetTempPath(), "taldazo-page-" + Guid.NewGuid() + ".xml");
            // The root is an HTML element with an XSL namespace declaration, not a RESULT_SET
            // file, so it tests signing a document of another shape.
            File.WriteAllText(path, "<html xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><body><p>1.5</p></body></html>");
            string text;
            // Signs the whole document twice, first as Ann and then as Bob.
            foreach (string user in new[] { "Ann", "Bob" })
                Assert.Equal(DSigRtnCodes.Success, XMLDigitalSignatures.SignXMLRow(path, -1, XMLDigitalSignatures.DEF_XMLTAGNAME,
                    user, DateTime.Now, XMLDigitalSignatures.REASON_TAMPER_PROOF));

            Assert.Equal(DSigRtnCodes.Success, XMLDigitalSignatures.VerifyXMLRow(path, -1, XMLDigitalSignatures.DEF_XMLTAGNAME, false, out text));
            Assert.Contains("Signed by: Bob", text);
            // Only the later signature remains: Bob's verifies and Ann's name is gone from the
            // file.
            Assert.DoesNotContain("Ann", File.ReadAllText(path));
        }

        [Fact]
        public void RowPastTheLastAndMissingFilesAreRefused()
        {
            string path = RowsFile();
            string text;
            // With rows 0 and 1 only, index 2 has no node, so signing returns InvalidXML.
            Assert.Equal(DSigRtnCodes.InvalidXML, XMLDigitalSignatures.SignXMLRow(path, 2, XMLDigitalSignatures.DEF_XMLTAGNAME, "Ann", DateTime.Now, "Approved"));
            Assert.Equal(DSigRtnCodes.InvalidXML, XMLDigitalSignatures.VerifyXMLRow(path, 5, XMLDigitalSignatures.DEF_XMLTAGNAME, true, out text));
            Assert.Contains("The XML holds no node to verify.", text);
            // A missing file gives FileNotFound, which is checked before any row lookup.
            Assert.Equal(DSigRtnCodes.FileNotFound, XMLDigitalSignatures.VerifyXMLRow(path + ".gone", 0, XMLDigitalSignatures.DEF_XMLTAGNAME, false, out text));
        }

        [Fact]
        public void CommandXmlIsParsed()
        {
            string command = "<COMMAND TYPE=\"Devices.MoveStage\"><PARAM NAME=\"Speed\" TYPE=\"System.Int32\">5</PARAM>" +
                "<VAR NAME=\"Axis\" TYPE=\"System.String\">X</VAR></COMMAND>";
            // The command name is the part of TYPE after the namespace prefix: "Devices.MoveStage"
            // becomes "MoveStage".
            Assert.Equal("MoveStage", XMLUtils.GetCommandNameFromXML(command));
            // The result is the TYPE of the first PARAM element, not its NAME.
            Assert.Equal("System.Int32", XMLUtils.GetParamNameFromXML(command));
            // Cut-off XML gives an empty string rather than an exception.
            Assert.Equal("", XMLUtils.GetCommandNameFromXML("<COMMAND TYPE="));

            var doc = new XmlDocument();
            doc.LoadXml(command);
            XmlNode first = XMLUtils.GetNodeAtSpecifiedIndex(ref doc, 0, "COMMAND");
            // The document has a single COMMAND, so index 1 returns null.
            Assert.Null(XMLUtils.GetNodeAtSpecifiedIndex(ref doc, 1, "COMMAND"));
            XmlNode axis = XMLUtils.FindSubNodeWithAttribute(first, "NAME", "Axis");
            Assert.Equal("X", axis.InnerText);
            Assert.Equal("System.String", XMLUtils.GetNodeAttributeText(axis, "TYPE"));
            // An attribute the node lacks gives null, not an empty string.
            Assert.Null(XMLUtils.GetNodeAttributeText(axis, "RGB"));
            Assert.Null(XMLUtils.FindSubNodeWithAttribute(first, "NAME", "Missing"));
        }

        public class Part : ParamObject
        {
            [Param] public string Label;
        }

        /// <summary>
        /// Each field covers one kind of value the saver must handle: primitives, Color, enum,
        /// DateTime, arrays, lists, a dictionary, nested ParamObjects and a type declared outside
        /// any namespace.
        /// </summary>
        public class Settings : ParamObject
        {
            [Param] public int Count;
            [Param] public double Ratio;
            [Param] public string Name;
            [Param] public Color Tint;
            [Param] public DayOfWeek Day;
            [Param] public DateTime When;
            [Param] public int[] Values;
            [Param] public List<string> Tags;
            [Param] public ListWithEvents<int> Steps;
            [Param] public Part Main;
            [Param] public Dictionary<string, int> Limits;
            [Param] public string[] Words;
            [Param] public Unscoped Box;
            [PersistOnly] public bool Enabled { get; set; }
            /// <summary>
            /// Declared as the base type, but the test stores a Part, so loading must rebuild the
            /// derived type from the saved TYPE.
            /// </summary>
            [PersistOnly] public ParamObject Extra { get; set; }
            /// <summary>
            /// Has no attribute, so it is not saved and keeps its default after loading.
            /// </summary>
            public int NotPersisted;
        }

        [Fact]
        public void ParamObjectsSaveAndLoadBack()
        {
            var source = new Settings
            {
                Count = 3, Ratio = 0.25, Name = "probe", Tint = Color.Red, Day = DayOfWeek.Friday,
                When = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), Values = new[] { 4, 5 },
                Tags = new List<string> { "a", "b" }, Steps = new ListWithEvents<int> { 6, 7 }, Main = new Part { Label = "inner" },
                Limits = new Dictionary<string, int> { { "max", 9 } }, Words = new[] { null, "b", null, "d" }, Box = new Unscoped { Size = 4 },
                Enabled = true, Extra = new Part { Label = "derived" }, NotPersisted = 42
            };
            var doc = new XmlDocument();
            // SaveObject only builds the element, and appending it to the document is left to the
            // caller.
            XmlElement saved = XMLUtils.SaveObject(doc, source, "PARAM");
            doc.AppendChild(saved);

            Assert.Equal(typeof(Settings), XMLUtils.GetTypeFromNode(saved));
            var loaded = new Settings();
            XMLUtils.LoadObject(saved, loaded);

            Assert.Equal(3, loaded.Count);
            Assert.Equal(0.25, loaded.Ratio);
            Assert.Equal("probe", loaded.Name);
            // Compares ARGB values because Color equality also compares whether a color is a named
            // one.
            Assert.Equal(Color.Red.ToArgb(), loaded.Tint.ToArgb());
            Assert.Equal(DayOfWeek.Friday, loaded.Day);
            // Converts to UTC first because the loaded value may come back in another
            // DateTimeKind.
            Assert.Equal(source.When, loaded.When.ToUniversalTime());
            Assert.Equal(new[] { 4, 5 }, loaded.Values);
            Assert.Equal(new[] { "a", "b" }, loaded.Tags);
            Assert.Equal(new[] { 6, 7 }, loaded.Steps);
            Assert.Equal("inner", loaded.Main.Label);
            Assert.Equal(9, loaded.Limits["max"]);
            // The null entries must keep their positions in the array, not be dropped.
            Assert.Equal(new[] { null, "b", null, "d" }, loaded.Words);
            Assert.Equal(4, loaded.Box.Size);
            Assert.True(loaded.Enabled);
            Assert.Equal("derived", Assert.IsType<Part>(loaded.Extra).Label);
            Assert.Equal(0, loaded.NotPersisted);
        }

        [Fact]
        public void CompositeObjectsNestTheirChildren()
        {
            var doc = new XmlDocument();
            var parts = new List<object> { new Part { Label = "one" }, new Part { Label = "two" } };
            XmlElement saved = XMLUtils.SaveCompositeObject(doc, new Part { Label = "root" }, parts, "PARAM");

            // The count of three is the root's Label field plus one element for each of the two
            // parts.
            Assert.Equal(3, saved.ChildNodes.Count);
            var second = new Part();
            // The parts follow the root's own entry in list order, so index 2 is the second part.
            XMLUtils.LoadObject((XmlElement)saved.ChildNodes[2], second);
            Assert.Equal("two", second.Label);
        }

        [Fact]
        public void UnknownTypeInXmlIsRefused()
        {
            var doc = new XmlDocument();
            // The nested PARAM claims StringBuilder as the type of Main, which is not a
            // ParamObject type the loader accepts.
            doc.LoadXml("<PARAM TYPE=\"TaldaZo.Tests.XmlTests+Settings\"><PARAM NAME=\"Main\" TYPE=\"System.Text.StringBuilder\">" +
                "<VAR NAME=\"Label\" TYPE=\"System.String\">x</VAR></PARAM></PARAM>");

            var ex = Assert.Throws<ApplicationException>(() => XMLUtils.LoadObject(doc.DocumentElement, new Settings()));
            // Uses StartsWith because the message may carry more text after the type name.
            Assert.StartsWith("Unknown type in the XML: System.Text.StringBuilder", ex.Message);
        }
    }
}
