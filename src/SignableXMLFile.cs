/*
 * Holds one signing request as three settable values: the file path, the index of the row element
 * to sign and that element's tag name. These are the same inputs that
 * XMLDigitalSignatures.SignXMLRow takes.
 */
namespace TaldaZo
{
    public class SignableXMLFile
    {
        #region Declared Variables

        private string m_Filespec = string.Empty;
        /// <summary>
        /// The only constructor overwrites all three initial values, so these defaults never take
        /// effect.
        /// </summary>
        private int m_RowIdxToSign = -1;
        private string m_XMLTagName = XMLDigitalSignatures.DEF_XMLTAGNAME;

        #endregion

        public SignableXMLFile(string Filespec, int RowIdxToSign, string XMLTagName)
        {
            m_Filespec = Filespec;
            m_RowIdxToSign = RowIdxToSign;
            m_XMLTagName = XMLTagName;
        }

        public string Filespec
        {
            get { return m_Filespec; }
            set { m_Filespec = value; }
        }

        public int RowIdxToSign
        {
            get { return m_RowIdxToSign; }
            set { m_RowIdxToSign = value; }
        }

        public string XMLTagName
        {
            get { return m_XMLTagName; }
            set { m_XMLTagName = value; }
        }

    }
}
