/*
 * Adds and checks enveloped XML digital signatures, either on one row element chosen by tag name
 * and index or on the whole document, using an RSA key from a named key container. SignXMLRow
 * loads the file and passes it to SignXMLDocRow, which appends SignedBy, Date and Reason elements,
 * replaces the old Signature with a new one and rewrites the file. After a row is signed, the
 * whole document is signed again under the fixed tamper-proof name and reason. VerifyXMLRow loads
 * the file and passes it to VerifyXMLDocRow, which checks the stored Signature against the same
 * key and builds readable text. Both public methods report results as DSigRtnCodes and log
 * exceptions instead of throwing them.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;

namespace TaldaZo
{
    public class XMLDigitalSignatures
    {
        #region declared variables

        /// <summary>
        /// With a negative row index, this reason makes SignXMLRow skip verification of the
        /// existing signature. It is also the reason used for the automatic whole-document signing
        /// that follows each row signing.
        /// </summary>
        public const string REASON_TAMPER_PROOF = "TamperProof";
        public const string USERNAME_TAMPER_PROOF = "ValPro Qualification";
        public const string DEF_XMLTAGNAME = "RESULT_SET";
        public const string DEF_XMLTAGSIGNATURE = "Signature";

        #endregion

        private XMLDigitalSignatures()
        {
        }

        /// <summary>
        /// Used to Digitally Sign a specified XML file
        /// </summary>
        /// <param name="Filespec">Fully qualified path to file being signed.</param>
        /// <param name="RowIdx">XML node node (row) to sign, or -1 to sign the entire XML document.</param>
        /// <param name="XMLTagName">Tag being used to store the result data.</param>
        /// <param name="UserName">Name of person signing the result.</param>
        /// <param name="Date">Date and Time stamp placed in the signature file.</param>
        /// <param name="Reason">Reason for signing the file.</param>
        /// <returns>Return code as defined by DSigRtnCodes.</returns>
        public static DSigRtnCodes SignXMLRow(string Filespec, int RowIdx, string XMLTagName,
                                                string UserName, DateTime Date, string Reason)
        {
            XmlDocument xDoc = null;
            DSigRtnCodes dsigRtnCode = DSigRtnCodes.UnknownFailure;

            // Check arguments first...
            if (string.IsNullOrEmpty(Filespec) || string.IsNullOrEmpty(XMLTagName) || string.IsNullOrEmpty(UserName) || string.IsNullOrEmpty(Reason))
                return dsigRtnCode;

            // Changes the calling thread's CurrentCulture to its CurrentUICulture, and the change
            // stays in effect after this method returns.
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                if (File.Exists(Filespec))
                {
                    xDoc = new XmlDocument();
                    xDoc.XmlResolver = null;
                    // Insignificant whitespace is dropped on load, and the file is later rewritten
                    // from OuterXml, so signing also discards the file's original layout.
                    xDoc.PreserveWhitespace = false;
                    xDoc.Load(Filespec);

                    dsigRtnCode = DSigRtnCodes.InvalidXML;
                    // Check for special case where we're signing the entire document
                    // and that it has not already been signed...
                    if ((RowIdx < 0) && (String.Compare(REASON_TAMPER_PROOF, Reason, false) == 0))
                    {
                        // A negative RowIdx with reason TamperProof (case-sensitive comparison)
                        // signs again without verifying the old signature. Every other combination
                        // passes DoVerify as true.
                        dsigRtnCode = XMLDigitalSignatures.SignXMLDocRow(ref xDoc, RowIdx, XMLTagName, Filespec, UserName, Date, Reason, false);
                    }
                    else
                    {
                        dsigRtnCode = XMLDigitalSignatures.SignXMLDocRow(ref xDoc, RowIdx, XMLTagName, Filespec, UserName, Date, Reason, true);
                    }

                    // SignXMLDocRow has already saved the signed row into xDoc and the file. This
                    // second call signs the html or DOCUMENT element with the fixed tamper-proof
                    // name and reason, so a whole-document check also covers the new row.
                    if ((dsigRtnCode == DSigRtnCodes.Success) && (RowIdx >= 0))
                        dsigRtnCode = XMLDigitalSignatures.SignXMLDocRow(ref xDoc, -1, XMLTagName, Filespec, USERNAME_TAMPER_PROOF, Date, REASON_TAMPER_PROOF, false);
                }
                else
                {
                    dsigRtnCode = DSigRtnCodes.FileNotFound;
                }
            }
            catch (Exception ex)
            {
                dsigRtnCode = DSigRtnCodes.InvalidXML;
                // Any exception, including file or key errors, is reported as InvalidXML, and only
                // its message is passed to Logging.LogException.
                Logging.LogException(ex.Message);
            }
            return dsigRtnCode;
        }

        /// <summary>
        /// Used to Verify a Digital Signature created by XMLDigitalSignatures.SignXMLRow
        /// </summary>
        /// <param name="Filespec">Fully qualified path to file being signed.</param>
        /// <param name="RowIdx">XML node node (row) being verified, or -1 to check the entire XML document 
        /// (as long as it was the last item signed within that document).</param>
        /// <param name="XMLTagName">Tag being used to store the result data.</param>
        /// <param name="IncludeFilespecInOutput">Should Filespec info be included in passed back DSigText info.</param>
        /// <param name="DSigText">Text output of Digital Signature info, if found within the specified XML.</param>
        /// <returns>Return code as defined by DSigRtnCodes.</returns>
        public static DSigRtnCodes VerifyXMLRow(string Filespec, int RowIdx, string XMLTagName, bool IncludeFilespecInOutput, out string DSigText)
        {
            DSigRtnCodes dsigRtnCode = DSigRtnCodes.UnknownFailure;
            XmlDocument xDoc = null;
            // Stays empty when an argument is missing, the file does not exist or an exception is
            // thrown before a result is built.
            DSigText = string.Empty;

            // Check arugments first...
            if (string.IsNullOrEmpty(Filespec) || string.IsNullOrEmpty(XMLTagName))
                return dsigRtnCode;

            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                if (File.Exists(Filespec))
                {
                    xDoc = new XmlDocument();
                    xDoc.XmlResolver = null;
                    xDoc.PreserveWhitespace = false;
                    xDoc.Load(Filespec);

                    dsigRtnCode = DSigRtnCodes.InvalidXML;
                    dsigRtnCode = XMLDigitalSignatures.VerifyXMLDocRow(ref xDoc, RowIdx, XMLTagName, Filespec, IncludeFilespecInOutput, out DSigText);
                }
                else
                {
                    dsigRtnCode = DSigRtnCodes.FileNotFound;
                }
            }
            catch (Exception ex)
            {
                dsigRtnCode = DSigRtnCodes.InvalidXML;
                Logging.LogException(ex.Message);
            }
            return dsigRtnCode;
        }

        /// <summary>
        /// Builds the offset suffix written after each signature date by comparing the value with
        /// its UTC form. A local time at UTC+05:30 gives "(GMT+05:30)", and one at UTC-03:00 gives
        /// "(GMT-03:00)". A value whose Kind is Utc gives "(GMT+00:00)".
        /// </summary>
        public static string GetGTMStr(DateTime CurrDateTime)
        {
            DateTime GMTTime = CurrDateTime.ToUniversalTime();
            TimeSpan currDelta = CurrDateTime.Subtract(GMTTime);

            return string.Format("(GMT{0}{1}:{2})", currDelta < TimeSpan.Zero ? "-" : "+",
                Math.Abs(currDelta.Hours).ToString("00"), Math.Abs(currDelta.Minutes).ToString("00"));
        }

        /// <summary>
        /// Returns the NodeIdx-th element with the given tag in document order, counting from 0, or
        /// null when there is none.
        /// </summary>
        private static XmlNode GetNodeAtSpecifiedIndex(XmlDocument xDoc, int NodeIdx, string XMLTagName)
        {
            XmlNodeList xmlNodeList = xDoc.GetElementsByTagName(XMLTagName);
            if ((xmlNodeList != null) && (xmlNodeList.Count > 0) && (xmlNodeList.Count >= NodeIdx))
                return xmlNodeList[NodeIdx];

            return null;
        }

        /// <summary>
        /// Signs one target inside xDoc and writes xDoc back to Filespec. For a negative RowIdx,
        /// the target is the first html element, or else the first DOCUMENT element, and it is
        /// signed in place. Otherwise the RowIdx-th XMLTagName element is copied alone into a new
        /// document and signed there, and the signed copy replaces the original in xDoc. Old
        /// SignedBy, Date and Reason children are removed only in whole-document mode, so a row
        /// collects one set per signing.
        /// </summary>
        private static DSigRtnCodes SignXMLDocRow(ref XmlDocument xDoc, int RowIdx, string XMLTagName,
                                                    string Filespec, string UserName, DateTime Date, string Reason, bool DoVerify)
        {
            XmlDocument outDoc = null;

            XmlElement xmlSignedBy = null;
            XmlElement xmlDate = null;
            XmlElement xmlReason = null;
            XmlElement xmlXSLCommentElement = null;

            XmlNode foundNode = null;
            XmlNode rowNode = null;
            XmlNode outNode = null;
            XmlNode xmlSig = null;

            // Check for special case where we are signing the whole document.
            // The <html> node, or else the <DOCUMENT> node, is used in this situation.
            if (RowIdx < 0)
            {
                foundNode = GetNodeAtSpecifiedIndex(xDoc, 0, "html");
                if (foundNode == null)
                    foundNode = GetNodeAtSpecifiedIndex(xDoc, 0, "DOCUMENT");
            }
            else
            {
                foundNode = GetNodeAtSpecifiedIndex(xDoc, RowIdx, XMLTagName);
            }

            if (foundNode == null)
                return DSigRtnCodes.InvalidXML;

            if (RowIdx < 0)
            {
                outDoc = xDoc;
                // For DOCUMENT, the new elements go directly under it. For html, they go under a
                // child element named "comment", which is created as xsl:comment when no such
                // child exists.
                if (foundNode.Name == "html")
                {
                    // A document signed before keeps its signature in the comment node that
                    // VerifyXMLDocRow reads (saved without its prefix), so that node is signed anew.
                    foreach (XmlNode childNode in foundNode.ChildNodes)
                    {
                        if (String.Compare("comment", childNode.Name, false) == 0)
                        {
                            // XML comment nodes are named "#comment", so a node named "comment" is
                            // an element and the cast succeeds.
                            xmlXSLCommentElement = (XmlElement)childNode;
                            break;
                        }
                    }
                    if (xmlXSLCommentElement == null)
                    {
                        // On the first signing, this element is created with an empty body and
                        // appended as the last child of html.
                        xmlXSLCommentElement = outDoc.CreateElement("xsl:comment");
                        xmlXSLCommentElement.InnerText = string.Empty;
                        foundNode.AppendChild(xmlXSLCommentElement);
                    }
                    rowNode = xmlXSLCommentElement;
                }
                else
                {
                    rowNode = foundNode;
                }

                // Old SignedBy, Date and Reason children are removed here so the new set replaces
                // them. The old Signature is kept in xmlSig and removed only after the new set has
                // been appended.
                XmlNodeList nodeList = rowNode.ChildNodes;
                foreach (XmlNode node in nodeList)
                {
                    if (String.Compare(DEF_XMLTAGSIGNATURE, node.Name, false) == 0)
                    {
                        xmlSig = node;
                    }
                }

                foreach (XmlNode node in nodeList)
                {
                    if (String.Compare("Reason", node.Name, false) == 0)
                    {
                        rowNode.RemoveChild(node);
                    }
                }

                foreach (XmlNode node in nodeList)
                {
                    if (String.Compare("Date", node.Name, false) == 0)
                    {
                        rowNode.RemoveChild(node);
                    }
                }

                foreach (XmlNode node in nodeList)
                {
                    if (String.Compare("SignedBy", node.Name, false) == 0)
                    {
                        rowNode.RemoveChild(node);
                    }
                }
            }
            else
            {
                // The row is signed as the root of its own document, so the enveloped reference
                // below covers only that row.
                outDoc = new XmlDocument();
                rowNode = outDoc.ImportNode(foundNode, true);
                outDoc.AppendChild(rowNode);

                // The first Signature found by tag name anywhere inside the copied row is the one
                // that is verified and then replaced.
                XmlNodeList nodeList = outDoc.GetElementsByTagName(XMLDigitalSignatures.DEF_XMLTAGSIGNATURE);
                if (nodeList != null && nodeList.Count > 0)
                {
                    xmlSig = nodeList[0];
                }
            }

            // When DoVerify is set and a signature exists, VerifyXMLDocRow checks the current
            // target with the same RowIdx. If that check fails, the method returns
            // InvalidTamperProof and the file on disk is not rewritten. A target without a
            // Signature is signed without any check.
            if (xmlSig != null)
            {
                // Verify the tamper proof on the file before we sign the row.
                if (DoVerify)
                {
                    string verifyText = string.Empty;
                    if (XMLDigitalSignatures.VerifyXMLDocRow(ref xDoc, RowIdx, XMLTagName, Filespec, false, out verifyText) != DSigRtnCodes.Success)
                        return DSigRtnCodes.InvalidTamperProof;
                }
            }

            // Append new SignedBy tag with name
            xmlSignedBy = outDoc.CreateElement("SignedBy");
            xmlSignedBy.InnerText = UserName;
            rowNode.AppendChild(xmlSignedBy);

            // Append new Date tag with date
            xmlDate = outDoc.CreateElement("Date");
            // Month, day, year, hour, minute and second are zero-padded and joined as MM-DD-YYYY
            // HH:MM:SS, followed by a space and the GetGTMStr suffix. This is the three-part
            // layout that FormatDSigDateStrAsLocal parses.
            string dateStr = string.Format("{0}-{1}-{2} {3}:{4}:{5}", Date.Month.ToString("00"), Date.Day.ToString("00"), Date.Year.ToString("0000"), Date.Hour.ToString("00"), Date.Minute.ToString("00"), Date.Second.ToString("00"));
            dateStr += " " + XMLDigitalSignatures.GetGTMStr(Date);
            xmlDate.InnerText = dateStr;
            rowNode.AppendChild(xmlDate);

            // Append new Reason tag with reason
            xmlReason = outDoc.CreateElement("Reason");
            xmlReason.InnerText = Reason;
            rowNode.AppendChild(xmlReason);

            // If the old Signature stayed in place, it would become part of the content covered by
            // the new signature.
            if (xmlSig != null)
            {
                // Remove old Signature tag...
                rowNode.RemoveChild(xmlSig);
            }

            // Generate the new Signature...
            SignedXml xmlSignedXml = new System.Security.Cryptography.Xml.SignedXml(outDoc);
            // Opens the named key container, and the provider creates a new key pair there if none
            // exists yet. Verification opens the same container, so a signature only checks out
            // where that container holds the same key.
            RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = @"Brimerel{2081B833-592E-4d90-AE53-C2FD0FAE77C3}" });
            xmlSignedXml.SigningKey = rsaCryptoServiceProvider;
            // An empty URI refers to the whole document, here outDoc, and the enveloped transform
            // leaves the Signature element itself out of the digest.
            System.Security.Cryptography.Xml.Reference reference = new System.Security.Cryptography.Xml.Reference("");
            System.Security.Cryptography.Xml.XmlDsigEnvelopedSignatureTransform aTransform = new XmlDsigEnvelopedSignatureTransform();
            reference.AddTransform(aTransform);

            xmlSignedXml.AddReference(reference);
            System.Security.Cryptography.Xml.KeyInfo aKeyInfo = new System.Security.Cryptography.Xml.KeyInfo();
            aKeyInfo.AddClause(new RSAKeyValue(rsaCryptoServiceProvider));
            xmlSignedXml.KeyInfo = aKeyInfo;

            xmlSignedXml.ComputeSignature();
            System.Xml.XmlElement xmlDigitalSignature = xmlSignedXml.GetXml();

            // Copy the Signature into the node we signed...
            outNode = outDoc.ImportNode(xmlDigitalSignature, true);
            rowNode.AppendChild(outNode);

            // For a row, the signed copy is imported back into xDoc in place of the original
            // element. In whole-document mode, rowNode already belongs to xDoc.
            if (RowIdx >= 0)
            {
                XmlNode newNode = xDoc.ImportNode(rowNode, true);
                foundNode.ParentNode.ReplaceChild(newNode, foundNode);
            }

            // We've now modified the xmlDoc, so save it off to disk.
            StreamWriter swr = new StreamWriter(Filespec);
            // Overwrites Filespec with xDoc's unindented OuterXml, using StreamWriter's default
            // UTF-8 encoding.
            swr.Write(xDoc.OuterXml);
            swr.Flush();
            swr.Close();

            return DSigRtnCodes.Success;
        }

        /// <summary>
        /// Finds the target the same way SignXMLDocRow does and checks its Signature with the
        /// container key, filling DSigText from resource strings. It does not change xDoc or the
        /// file. Results are InvalidXML for a missing target, InvalidSignature for a missing
        /// Signature, FileChangedSinceLastSignature for a failed check, and Success followed by the
        /// signer details.
        /// </summary>
        private static DSigRtnCodes VerifyXMLDocRow(ref XmlDocument xDoc, int RowIdx, string XMLTagName, string Filespec, bool IncludeFilespecInOutput, out string DSigText)
        {
            DSigRtnCodes dsigRtnCode = DSigRtnCodes.InvalidSignature;

            DSigText = string.Empty;
            StringBuilder sbDSigText = new StringBuilder();

            XmlNode foundNode = null;
            XmlDocument outDoc = null;
            XmlNodeList nodeList = null;
            XmlNode foundSig = null;

            if (RowIdx < 0)
            {
                foundNode = GetNodeAtSpecifiedIndex(xDoc, 0, "html");
                if (foundNode == null)
                    foundNode = GetNodeAtSpecifiedIndex(xDoc, 0, "DOCUMENT");
            }
            else
            {
                foundNode = GetNodeAtSpecifiedIndex(xDoc, RowIdx, XMLTagName);
            }

            if (foundNode == null)
            {
                sbDSigText.AppendLine(global::TaldaZo.Properties.Resources.ERR_XMLDSIG_INVALID_XML);
                if (IncludeFilespecInOutput)
                    sbDSigText.AppendLine(string.Format(global::TaldaZo.Properties.Resources.XMLDSIG_SIG_FILE, Filespec));
                DSigText = sbDSigText.ToString();
                dsigRtnCode = DSigRtnCodes.InvalidXML;
                return dsigRtnCode;
            }

            if (RowIdx < 0)
            {
                outDoc = xDoc;
                if (foundNode.Name == "html")
                {
                    // if we're signing the entire document, then the DS will be found
                    // within a prior added <xsl:comment node, so look for it there.
                    foreach (XmlNode childNode in foundNode.ChildNodes)
                    {
                        if (String.Compare("comment", childNode.Name, false) == 0)
                        {
                            foundNode = childNode;
                            break;
                        }
                    }
                }
                // For DOCUMENT, or for html without a comment child, the target's own children are
                // searched, and only a direct child named Signature counts.
                foreach (XmlNode childNode in foundNode.ChildNodes)
                {
                    if (String.Compare(DEF_XMLTAGSIGNATURE, childNode.Name, false) == 0)
                    {
                        foundSig = childNode;
                        break;
                    }
                }
            }
            else
            {
                // As in signing, the row is checked as the root of a separate document, so its own
                // content is what the digest is compared against.
                outDoc = new XmlDocument();
                XmlNode rowNode = outDoc.ImportNode(foundNode, true);
                outDoc.AppendChild(rowNode);

                nodeList = outDoc.GetElementsByTagName(XMLDigitalSignatures.DEF_XMLTAGSIGNATURE);
                if (nodeList != null && nodeList.Count > 0)
                {
                    foundSig = nodeList[0];
                }
            }

            if (foundSig == null)
            {
                sbDSigText.AppendLine(global::TaldaZo.Properties.Resources.XMLDSIG_SIG_FAIL);
                if (IncludeFilespecInOutput)
                    sbDSigText.AppendLine(string.Format(global::TaldaZo.Properties.Resources.XMLDSIG_SIG_FILE, Filespec));
                DSigText = sbDSigText.ToString();
                dsigRtnCode = DSigRtnCodes.InvalidSignature;
                return dsigRtnCode;
            }

            // Verify the signature...
            bool fSigVerified = false;
            // outDoc is the whole document in whole-document mode and the row copy otherwise,
            // matching what SignXMLDocRow signed.
            SignedXml signedXml = new SignedXml(outDoc);
            signedXml.LoadXml((XmlElement)foundSig);
            RSACryptoServiceProvider rsaCryptoServiceProvider = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = @"Brimerel{2081B833-592E-4d90-AE53-C2FD0FAE77C3}" });
            // Only this key counts: a key that the signature carries in its KeyInfo could be anyone's.
            fSigVerified = signedXml.CheckSignature(rsaCryptoServiceProvider);

            if (fSigVerified)
            {
                sbDSigText.AppendLine(global::TaldaZo.Properties.Resources.XMLDSIG_SIG_SUCCESSFUL);
                sbDSigText.AppendLine();
                if (IncludeFilespecInOutput)
                    sbDSigText.AppendLine(string.Format(global::TaldaZo.Properties.Resources.XMLDSIG_SIG_FILE, Filespec));

                if (RowIdx < 0)
                {
                    outDoc = xDoc;
                    XmlNodeList childNodeList = foundNode.ChildNodes;
                    for (int i = 0; i < childNodeList.Count; i++)
                    {
                        if (String.Compare("SignedBy", childNodeList[i].Name, false) == 0)
                            sbDSigText.AppendLine(string.Format(global::TaldaZo.Properties.Resources.XMLDSIG_LBL_BY, childNodeList[i].InnerText));
                        if (String.Compare("Date", childNodeList[i].Name, false) == 0)
                            sbDSigText.AppendLine(string.Format(global::TaldaZo.Properties.Resources.XMLDSIG_LBL_DATE, XMLDigitalSignatures.FormatDSigDateStrAsLocal(childNodeList[i].InnerText)));
                        if (String.Compare("Reason", childNodeList[i].Name, false) == 0)
                            sbDSigText.AppendLine(string.Format(global::TaldaZo.Properties.Resources.XMLDSIG_LBL_REASON, childNodeList[i].InnerText));
                    }
                }
                else
                {
                    // A row holds one SignedBy, Date and Reason set per signing, because row
                    // signing never removes old sets. The three lists are paired by position, and
                    // GetElementsByTagName also finds these names anywhere inside the row's data.
                    nodeList = outDoc.GetElementsByTagName("SignedBy");
                    XmlNodeList nodeList1 = outDoc.GetElementsByTagName("Date");
                    XmlNodeList nodeList2 = outDoc.GetElementsByTagName("Reason");

                    // With more than one signer, a blank line separates the signers' blocks. The
                    // EndsWith test avoids adding a second blank line when one is already there,
                    // such as the one added after the success message.
                    if (nodeList.Count > 1 && !sbDSigText.ToString().EndsWith(Environment.NewLine + Environment.NewLine))
                        sbDSigText.AppendLine();

                    for (int i = 0; i < nodeList.Count; i++)
                    {
                        if (i < nodeList.Count)
                            sbDSigText.AppendLine(string.Format(global::TaldaZo.Properties.Resources.XMLDSIG_LBL_BY, nodeList[i].InnerText));
                        if (i < nodeList1.Count)
                            sbDSigText.AppendLine(string.Format(global::TaldaZo.Properties.Resources.XMLDSIG_LBL_DATE, XMLDigitalSignatures.FormatDSigDateStrAsLocal(nodeList1[i].InnerText)));
                        if (i < nodeList2.Count)
                            sbDSigText.AppendLine(string.Format(global::TaldaZo.Properties.Resources.XMLDSIG_LBL_REASON, nodeList2[i].InnerText));

                        if (nodeList.Count > 1 && !sbDSigText.ToString().EndsWith(Environment.NewLine + Environment.NewLine))
                            sbDSigText.AppendLine();
                    }
                }
                dsigRtnCode = DSigRtnCodes.Success;
            }
            else
            {
                sbDSigText.AppendLine(global::TaldaZo.Properties.Resources.ERR_XMLDSIG_DATA_CHANGED);
                if (IncludeFilespecInOutput)
                    sbDSigText.AppendLine(string.Format(global::TaldaZo.Properties.Resources.XMLDSIG_SIG_FILE, Filespec));
                dsigRtnCode = DSigRtnCodes.FileChangedSinceLastSignature;
            }

            // Only this path trims the text. The early error returns keep their trailing newline.
            DSigText = sbDSigText.ToString().Trim();
            return dsigRtnCode;
        }

        /// <summary>
        /// utility to convert string of this format MM-DD-YYYY HH:MM:SS GMT offset into local datetime
        /// </summary>
        /// <param name="DSigDateTimeStr">DSigDateTime string</param>
        /// <returns>string in local datetime format</returns>
        private static string FormatDSigDateStrAsLocal(string DSigDateTimeStr)
        {
            string iSigDateTimeStr = DSigDateTimeStr;
            try
            {
                string[] splitDSigDateTimeStr = DSigDateTimeStr.Split(' ');
                // Expects exactly three space-separated parts: the date, the time and the
                // GetGTMStr suffix. Any other input is returned unchanged.
                if (splitDSigDateTimeStr.GetLength(0) == 3)
                {
                    string[] splitDate = splitDSigDateTimeStr[0].Split('-');
                    if (splitDate.GetLength(0) == 3)
                    {
                        string[] splitTime = splitDSigDateTimeStr[1].Split(':');
                        if (splitTime.GetLength(0) == 3)
                        {
                            // splitDate holds month, day and year in that order, so index 2 is
                            // passed first as the year.
                            DateTime dtDSigDateTime = new DateTime(Convert.ToInt32(splitDate[2]), Convert.ToInt32(splitDate[0]), Convert.ToInt32(splitDate[1]), Convert.ToInt32(splitTime[0]), Convert.ToInt32(splitTime[1]), Convert.ToInt32(splitTime[2]));
                            // No time-zone conversion happens here: the stored clock time is shown
                            // in the current culture's full pattern, and the original offset text
                            // follows it.
                            iSigDateTimeStr = dtDSigDateTime.ToString(Thread.CurrentThread.CurrentCulture.DateTimeFormat.FullDateTimePattern) + " " + splitDSigDateTimeStr[2];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Non-numeric fields or an invalid date are logged, and the input string is
                // returned as it was.
                Logging.LogException(ex.Message);
            }

            return iSigDateTimeStr;
        }

    }
}
