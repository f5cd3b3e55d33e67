using System;
using System.Collections.Generic;
using System.Drawing;

namespace TaldaZo
{
    public sealed class FontPoolSingleton
    {
        private List<Font> m_FontList = new List<Font>();
        private bool m_AlwaysCreateFonts = false;

        /// <summary>
        /// Private constructor, so Instance is the only object of this class.
        /// </summary>
        FontPoolSingleton()
        {
        }

        public bool AlwaysCreateFonts
        {
            get { return m_AlwaysCreateFonts; }
            set
            {
                m_AlwaysCreateFonts = value;
                // Switching to always-create drops the pool, but fonts already handed out are not
                // disposed here.
                if (m_AlwaysCreateFonts)
                {
                    m_FontList.Clear();
                }
            }
        }

        /// <summary>
        /// This provides for the singleton to return back font objects for use.
        /// It will produce a new object if the object is not found in the pool
        /// and add it to the pool.  If the font does exist in the pool it will
        /// be returned.
        /// 
        /// The goal of this class is to reduce the system overhead of heavy use of
        /// font objects and the constant creation and destruction of them.  That can
        /// be too costly.
        /// </summary>
        /// <param name="fontName"></param>
        /// <param name="fontStyle"></param>
        /// <param name="fontSize"></param>
        /// <returns></returns>
        public Font GetFontObject(string fontName, FontStyle fontStyle, float fontSize)
        {
            Font retVal = null;
            if (!m_AlwaysCreateFonts)
            {
                foreach (Font font in m_FontList)
                {
                    // Matches on size, style and exact case-sensitive name as asked for, which a font
                    // whose family is missing keeps while its Name is the substitute's; if several
                    // match, the last one in the list wins.
                    if (font.Size == fontSize &&
                        font.Style == fontStyle &&
                        font.OriginalFontName.Equals(fontName))
                    {
                        retVal = font;
                    }
                }
            }
            if (retVal == null)
            {
                // Fonts are in points with character set 0; pooled fonts are shared, so callers
                // must not dispose them.
                retVal = new System.Drawing.Font(fontName, fontSize, fontStyle, GraphicsUnit.Point, ((byte)(0)));
                if (retVal != null && !m_AlwaysCreateFonts)
                    m_FontList.Add(retVal);
            }
            return retVal;
        }

        /// <summary>
        /// Define the single instance of the singleton to be used for the application
        /// </summary>
        public readonly static FontPoolSingleton Instance = new FontPoolSingleton();
    }
}
