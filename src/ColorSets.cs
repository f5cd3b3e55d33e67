/*
 * Builds a palette of the named System.Drawing colors, pairs each with black or white text chosen
 * to read on it, drops near-duplicate shades, and hands the pairs out one at a time. Each Create
 * method fills m_IndexList with an order of indices and resets the cursor, and GetNextColor walks
 * that order. A Create method must run first, since m_IndexList starts empty and GetNextColor
 * would return false at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;

namespace TaldaZo
{
    public class ColorSets
    {
        /// <summary>
        /// Cursor into m_IndexList; each Create method resets it to 0.
        /// </summary>
        private int m_ColorIndex = 0;
        /// <summary>
        /// Background colors; m_FontColorList holds the text color for the same index, so every add
        /// or remove must touch both lists at that index.
        /// </summary>
        List<Color> m_BackColorList = new List<Color>();
        List<Color> m_FontColorList = new List<Color>();
        List<int> m_IndexList = new List<int>();

        public ColorSets()
        {
            LoadColorSets();
            // A later pass can remove near-duplicates that an earlier pass left in place, so the
            // pass runs three times.
            RemoveSimilarItems();
            RemoveSimilarItems();
            RemoveSimilarItems();
        }

        public void LoadAllColors()
        {
            // Reloads every named color without removing similar shades; m_IndexList keeps its old
            // indices, so a Create method must run again to cover the reloaded lists.
            LoadColorSets();
        }

        private void LoadColorSets()
        {
            Color backColor = Color.Fuchsia;
            Color fontColor = Color.Black;
            
            m_BackColorList.Clear();
            m_FontColorList.Clear();

            Type colorType = typeof(System.Drawing.Color);

            // We take only the system-defined colors.
            PropertyInfo[] propInfoList = colorType.GetProperties();
            // Instance properties such as R or Name are returned too; Color.FromName gives an
            // unknown color for those names, so the IsKnownColor check drops them.
            foreach (PropertyInfo property in propInfoList)
            {

                if (!property.Name.Equals("Transparent"))
                {
                    backColor = Color.FromName(property.Name);
                    if (backColor.IsKnownColor)
                    {
                        // Text is white on dark backgrounds: Navy (0,0,128) passes the first test,
                        // Red (255,0,0) the third, Magenta (255,0,255) only G < 60, while Yellow
                        // (255,255,0) fails all and gets black.
                        if (backColor.R < 148 && backColor.G < 148 && backColor.B < 148)
                        {
                            fontColor = Color.White;
                        }
                        else if (backColor.R < 148 && backColor.G < 148)
                        {
                            fontColor = Color.White;
                        }
                        else if (backColor.G < 148 && backColor.B < 148)
                        {
                            fontColor = Color.White;
                        }
                        else if (backColor.G < 60)
                        {
                            fontColor = Color.White;
                        }
                        else
                        {
                            fontColor = Color.Black;
                        }
                        m_BackColorList.Add(backColor);
                        m_FontColorList.Add(fontColor);
                    }
                }
            }
        }

        private void RemoveSimilarItems()
        {

            int whiteValB = 0;
            int whiteValG = 0;
            int whiteValR = 0;

            int compValB = 0;
            int compValG = 0;
            int compValR = 0;

            int difValB = 0;
            int difValG = 0;
            int difValR = 0;


            // Keeps the earlier color of each close pair and removes the later one; (240,248,255)
            // and (250,240,245) differ by 10, 8 and 10, all under 20, so the second goes.
            for (int x = 0; x < m_BackColorList.Count - 1; x++)
            {
                whiteValR = m_BackColorList[x].R;
                whiteValG = m_BackColorList[x].G;
                whiteValB = m_BackColorList[x].B;

                for (int y = x + 1; y < m_BackColorList.Count; y++)
                {
                    compValR = m_BackColorList[y].R;
                    compValG = m_BackColorList[y].G;
                    compValB = m_BackColorList[y].B;

                    difValR = Math.Abs(whiteValR - compValR);
                    difValG = Math.Abs(whiteValG - compValG);
                    difValB = Math.Abs(whiteValB - compValB);

                    if (difValR < 20 && difValG < 20 && difValB < 20)
                    {
                        m_BackColorList.RemoveAt(y);
                        m_FontColorList.RemoveAt(y);
                    }

                }
            }
        }

        public void CreateFullList()
        {
            m_IndexList.Clear();
            for (int x = 0; x < m_BackColorList.Count; x++)
            {
                m_IndexList.Add(((int)x));
            }
            m_ColorIndex = 0;
        }

        /// <summary>
        /// An exchange sort orders indices brightest first, with higher saturation first on ties,
        /// swapping the index and both key lists together; brightness 0.3 at x against 0.8 at y
        /// compares negative, so y moves forward.
        /// </summary>
        public void CreateFullListSortedByBrightness()
        {
            m_IndexList.Clear();
            List<float> brightnessList = new List<float>();
            List<float> saturationList = new List<float>();


            float val = 0;
            for (int x = 0; x < m_BackColorList.Count; x++)
            {
                m_IndexList.Add(((int)x));
                val = m_BackColorList[x].GetBrightness();
                brightnessList.Add(val);
                val = m_BackColorList[x].GetSaturation();
                saturationList.Add(val);

            }
            int flag = 0;
            int iTemp;
            float fTemp;
            for (int x = 0; x < m_IndexList.Count - 1; x++)
            {
                for (int y = x + 1; y < m_IndexList.Count; y++)
                {
                    flag = brightnessList[x].CompareTo(brightnessList[y]);
                    if (flag == 0)
                    {
                        flag = saturationList[x].CompareTo(saturationList[y]);
                        if (flag < 0)
                        {
                            iTemp = m_IndexList[x];
                            m_IndexList[x] = m_IndexList[y];
                            m_IndexList[y] = iTemp;
                            fTemp = brightnessList[x];
                            brightnessList[x] = brightnessList[y];
                            brightnessList[y] = fTemp;
                            fTemp = saturationList[x];
                            saturationList[x] = saturationList[y];
                            saturationList[y] = fTemp;
                        }
                    }
                    else if (flag < 0)
                    {
                        iTemp = m_IndexList[x];
                        m_IndexList[x] = m_IndexList[y];
                        m_IndexList[y] = iTemp;
                        fTemp = brightnessList[x];
                        brightnessList[x] = brightnessList[y];
                        brightnessList[y] = fTemp;
                        fTemp = saturationList[x];
                        saturationList[x] = saturationList[y];
                        saturationList[y] = fTemp;
                    }
                }
            }
            m_ColorIndex = 0;
        }

        /// <summary>
        /// All three channels must exceed 128, so (129,129,129) is kept and (128,200,200) is not;
        /// DarkSeaGreen and DarkGray pass that test and are left out by the explicit checks.
        /// </summary>
        public void CreateLightColorList()
        {
            m_IndexList.Clear();
            for (int x = 0; x < m_BackColorList.Count; x++)
            {
                if (m_BackColorList[x].R > 128 && m_BackColorList[x].G > 128 &&
                    m_BackColorList[x].B > 128 && m_BackColorList[x] != Color.DarkSeaGreen &&
                    m_BackColorList[x] != Color.DarkGray)
                {
                    m_IndexList.Add(((int)x));
                }
            }
            m_ColorIndex = 0;
        }

        /// <summary>
        /// Each step draws a position from the remaining pool and removes it, so every index
        /// appears exactly once.
        /// </summary>
        public void CreateRandomFullList()
        {

            List<int> indexList = new List<int>();

            for (int x = 0; x < m_BackColorList.Count; x++)
            {
                indexList.Add(((int)x));
            }

            m_IndexList.Clear();
            Random rand = new Random();
            int val = 0;
            while (indexList.Count > 0)
            {
                val = rand.Next(indexList.Count);
                m_IndexList.Add(indexList[val]);
                indexList.RemoveAt(val);
            }
            m_ColorIndex = 0;
        }

        /// <summary>
        /// Once the order is used up it returns false with black text on white.
        /// </summary>
        public bool GetNextColor(out Color FontColor, out Color BackColor)
        {
            bool retVal = false;
            FontColor = Color.Black;
            BackColor = Color.White;

            if (m_ColorIndex < m_IndexList.Count)
            {
                BackColor = m_BackColorList[m_IndexList[m_ColorIndex]];
                FontColor = m_FontColorList[m_IndexList[m_ColorIndex]];
                m_ColorIndex++;
                retVal = true;
            }
            return retVal;
        }

    }
}
