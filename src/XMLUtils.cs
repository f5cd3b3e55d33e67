/*
 * Converts objects to XML elements and back by reflection, and reads type names out of command and
 * parameter fragments. SaveObject writes each field or property marked with ParamAttribute or
 * PersistOnlyAttribute as a VAR element, or as a nested PARAM element for ParamObject-derived
 * values. Collections are written item by item through SaveEachArrayItem and
 * SaveEachDictionaryItem. LoadObject matches an existing instance's members to child elements by
 * NAME and rebuilds values through LoadVariable, LoadArray and GetTypeFromNode. Loading relies on
 * conventions the save side keeps: TYPE on list items and first array items, ASY when assembly and
 * namespace differ, RGB for colours and UTC for dates.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;

namespace TaldaZo
{
	/// <summary>
	/// XML helper methods
	/// </summary>
	public class XMLUtils
	{
        #region parse Command xml

        /// <summary>
        /// Looks only at direct children, and among them only at VAR and PARAM elements. The first
        /// one holding an attribute named AttribName whose text equals AttribValue exactly
        /// (ordinal, case-sensitive) is returned, or null when none matches. Example: with
        /// AttribName NAME and AttribValue Speed, the first VAR or PARAM child with NAME="Speed" is
        /// returned, even if later children match too.
        /// </summary>
        public static XmlNode FindSubNodeWithAttribute(XmlNode xmlObj, String AttribName, String AttribValue)
        {
            XmlNodeList childNodes = xmlObj.ChildNodes;

            foreach (XmlNode child in childNodes)
                {
                    // Other child kinds, such as text, comments or differently named elements, are
                    // passed over without reading their attributes.
                    if ((child.Name == "VAR") || (child.Name == "PARAM"))
                    {
                        XmlAttributeCollection itemAttributes = child.Attributes;
                        // if this is an object or field element
                        // parse the attributes			
                        foreach (XmlAttribute attrib in itemAttributes)
                        {
                            if ((attrib.Name == AttribName) && (attrib.InnerText == AttribValue))
                            {
                                return child;
                            }
                        }
                    }
                }
            return null;
        }
        /// <summary>
        /// Searches the whole document, not one level: GetElementsByTagName returns every element
        /// with that tag name in document order, so index 0 is the first such element anywhere,
        /// however deeply nested. An index at or past the count yields null instead of an
        /// exception. The document is passed by ref but is not reassigned here.
        /// </summary>
        public static XmlNode GetNodeAtSpecifiedIndex(ref XmlDocument currDoc, int nodeIndex, string tagName)
        {
            XmlNodeList childNodes = currDoc.GetElementsByTagName(tagName);
            
            if (nodeIndex < childNodes.Count)
                    return childNodes[nodeIndex];
            else    return null;
        }
        /// <summary>
        /// Returns the text of the first attribute named AttribName, or null when the node has no
        /// such attribute, so callers must be ready for null. The node must carry an attribute
        /// collection, as elements do, because the loop reads child.Attributes directly.
        /// </summary>
        public static string GetNodeAttributeText(XmlNode child, string AttribName)
        {
            foreach (XmlAttribute attrib in child.Attributes)
            {
                if (attrib.Name == AttribName)
                {
                    return attrib.InnerText;
                }
            }
            return null;
        }
        /// <summary>
        /// Get Command type from XML  (xml command must be in XML CDATA section)
        /// </summary>
        public static string GetCommandNameFromXML(string CommandXMLText)
        {
            // Returns an empty string when the text does not parse or holds no COMMAND element.
            // Otherwise returns the TYPE attribute of the first COMMAND element, minus everything
            // up to and including its first dot. Example: TYPE="Tools.RunScan" gives "RunScan",
            // while "A.B.Run" gives "B.Run" because only the first dot is used.
            string paramString = "";
            // Load XML
            XmlDocument xmlDoc = null;
            xmlDoc = new XmlDocument();

            xmlDoc.PreserveWhitespace = false;
            // The parser context together with XmlNodeType.Element makes the reader treat the text
            // as element content, so no XML declaration is needed in the command text.
            XmlParserContext xmlContext = new XmlParserContext(null, null, null, XmlSpace.Default);
            XmlTextReader xmlReader = new XmlTextReader(CommandXMLText, XmlNodeType.Element, xmlContext);
            // A null resolver keeps the reader from fetching any external DTD or entity the text
            // refers to.
            xmlReader.XmlResolver = null;
        
            Boolean foundAttribute = false;
            // Any parse failure is logged through Logging.LogException and leaves foundAttribute
            // false, so the method falls through and returns the empty string it started with.
            try
            {
                xmlDoc.Load(xmlReader);
                foundAttribute=true;
            }

            catch
            {
                foundAttribute =false;
                Logging.LogException();
            }
            // The reader is closed on both paths, since the exception is caught above rather than
            // leaving the method.
            xmlReader.Close();

            if (foundAttribute)
            {
                // Because GetNodeAtSpecifiedIndex searches the whole parsed fragment, a COMMAND
                // element nested inside another element is found as well.
                XmlNode currNode = XMLUtils.GetNodeAtSpecifiedIndex(ref xmlDoc, 0, "COMMAND");

                if (currNode != null)
                {
                    paramString=XMLUtils.GetNodeAttributeText(currNode, "TYPE");
                    // IndexOf finds the first dot; a dot at position 0 is left in place because
                    // the test needs a position above zero, so ".Run" stays ".Run".
                    int typePos = paramString.IndexOf(".");
                    if (typePos > 0)
                    {
                        paramString = paramString.Substring(typePos + 1); //strip off the namespace
                    }
                }
            }
        
            return paramString;

        }
        
        /// <summary>
        /// Get Param type from XML  (xml parameter must be in XML CDATA section)
        /// </summary>
        public static string GetParamNameFromXML(string ParamXMLText)
        {
            // Parses the same way as GetCommandNameFromXML, but takes the first PARAM element and
            // returns its TYPE unchanged, namespace included. Returns an empty string on a parse
            // failure or when no PARAM exists, and null when the PARAM has no TYPE attribute,
            // since GetNodeAttributeText yields null then.
            string paramString = "";
            // Load XML
            XmlDocument xmlDoc = null;
            xmlDoc = new XmlDocument();

            xmlDoc.PreserveWhitespace = false;
            XmlParserContext xmlContext = new XmlParserContext(null, null, null, XmlSpace.Default);
            XmlTextReader xmlReader = new XmlTextReader(ParamXMLText, XmlNodeType.Element, xmlContext);
            xmlReader.XmlResolver = null;
        
            Boolean foundAttribute = false;
            try
            {
                xmlDoc.Load(xmlReader);
                foundAttribute=true;
            }

            catch
            {
                foundAttribute =false;
                Logging.LogException();
            }
            xmlReader.Close();

            if (foundAttribute)
            {
                // Any PARAM element in the fragment counts, nested or not; only the first in
                // document order is read.
                XmlNode currNode = XMLUtils.GetNodeAtSpecifiedIndex(ref xmlDoc, 0, "PARAM");

                if (currNode != null)
                {
                    paramString =XMLUtils.GetNodeAttributeText(currNode, "TYPE");
                }
            }
        
            return paramString;

        }

        #endregion
        #region load xml

        /// <summary>
        /// One instance shared by the whole class and created when the class is initialised.
        /// GetTypeFromNode asks it to resolve type names, first by full name and later by short
        /// class name, around its own attempts to load assemblies.
        /// </summary>
        private static PluginManager m_PluginMgr = new PluginManager();
    
        /// <summary>
        /// Resolves the TYPE attribute by trying, in order: Type.GetType, which finds types in
        /// mscorlib or this assembly; the Color and Image special cases; the plugin manager with
        /// the full name; the assembly named by ASY or, without ASY, by the namespace part; the
        /// plugin manager with the short class name; and one alias. Each later stage runs only
        /// while the result is still null, so an earlier hit wins. Returns null when every stage
        /// fails, which callers treat as an unknown type.
        /// </summary>
        public static Type GetTypeFromNode(XmlNode childNode)
        {
            string typeNameString = XMLUtils.GetNodeAttributeText(childNode, "TYPE");

            // Type.GetType returns null rather than throwing for a name it cannot find, which lets
            // the fallbacks below run in turn.
            Type subVarType = Type.GetType(typeNameString);
            if (subVarType != null)
                return subVarType;
            // A namespace-qualified name without an assembly is not found by Type.GetType when the
            // type lives in System.Drawing, so Color is mapped here from the type of an instance
            // instead.
            if (typeNameString == "System.Drawing.Color")
            {
                Color myColor=Color.Empty;
                return myColor.GetType();
            }
            // Image yields null; LoadVariable then recognises the TYPE text System.Drawing.Image
            // itself and decodes the base64 content.
            if (typeNameString == "System.Drawing.Image")  return null;
            // lastDotPos above zero marks a name with a namespace. Names without one skip the
            // full-name plugin lookup, the namespace-derived assembly and the short-name retry,
            // leaving only ASY.
            int lastDotPos = typeNameString.LastIndexOf('.');
            if (lastDotPos > 0)
            {
                subVarType = m_PluginMgr.GetPluginTypeByClassName(typeNameString);
            }
            if (subVarType == null)
            {
                // ASY, written by AddAssyNameAttribute only when the assembly name differs from
                // the namespace, names the assembly directly. Without it the namespace is taken as
                // the assembly name. Example: TYPE="Lab.Filters.Smooth" with no ASY loads assembly
                // "Lab.Filters" and asks it for "Lab.Filters.Smooth".
                string assemblystring = XMLUtils.GetNodeAttributeText(childNode, "ASY");
                if (assemblystring == null || assemblystring.Length == 0) //no 'ASY' attribute, so strip off the type name
                {
                    if (lastDotPos > 0)
                    {	
                        assemblystring = typeNameString.Substring(0, lastDotPos);
                    }
                }
                // An assembly name that is still empty, as for a dotless TYPE with no ASY, skips
                // the assembly load entirely.
                if (assemblystring != null && assemblystring.Length > 0)
                {
                    try
                    {
                        // Assembly.Load takes the simple assembly name, and GetType with false
                        // returns null instead of throwing when the type is absent. Only
                        // FileNotFoundException is caught here, so other load errors propagate to
                        // the caller.
                        Assembly typeAssembly = Assembly.Load(assemblystring); //load the assembly separately
                        subVarType = typeAssembly.GetType(typeNameString, false);
                    }
                    catch (FileNotFoundException)
                    {
                        // the namespace names no assembly: the old file format and alias below remain
                    }
                }
            }
            // Retries the plugin manager with just the class name after the last dot. Example:
            // "Old.Widgets.Gauge" is looked up as "Gauge".
            if (subVarType == null && lastDotPos > 0)
            {
                // try prefix for old file format
                string typeName = typeNameString.Substring(lastDotPos+1);
                subVarType = m_PluginMgr.GetPluginTypeByClassName(typeName);
            }
            // A stored name equal to Quant.QuantResults, ignoring case, is mapped to
            // ParamProperties.SpectrumResults, first through the plugin manager and then by
            // loading the ParamProperties assembly. That Assembly.Load is outside any try, so a
            // missing assembly throws from here.
            if (subVarType == null && typeNameString.Equals("Quant.QuantResults",StringComparison.OrdinalIgnoreCase) )
            {
                // try alias
                string aliasName = "ParamProperties.SpectrumResults";
                subVarType = m_PluginMgr.GetPluginTypeByClassName(aliasName);
                if (subVarType == null)
                {
                    string dllName = "ParamProperties";
                    Assembly typeAssembly = Assembly.Load(dllName); //load the assembly
			        subVarType = typeAssembly.GetType(aliasName, false);
                }
            }
            return subVarType; 
            
        }
        /// <summary>
        /// Builds one value from an element, choosing a conversion by type name. varType may be
        /// null, in which case it is resolved from the node's TYPE; for ParamObject classes the
        /// node's TYPE replaces varType in any case. Returns null for an unresolved type that is
        /// not an image, for a number that does not parse and for a value-type conversion that
        /// fails. Throws ApplicationException for classes outside the ParamObject chain and for
        /// types that are neither value types nor classes.
        /// </summary>
        private static object LoadVariable(Type varType, System.Xml.XmlNode subItem)
        {
            object subVar = null;
            string subVarTypeString = null;
            if (varType == null)
            {
                varType = XMLUtils.GetTypeFromNode(subItem);
            }
            if (varType == null)
            {
                subVarTypeString = XMLUtils.GetNodeAttributeText(subItem, "TYPE");
            }
            // An unresolved type stops here with null, unless the TYPE text is
            // System.Drawing.Image, the one name handled without a Type object.
            if (varType == null && subVarTypeString != "System.Drawing.Image") return subVar;

            string TypeString;
            // TypeString drives the branches below. The String and Image tests come first, which
            // matters because varType is null on the image path and every later branch reads
            // varType.
            if (subVarTypeString == "System.Drawing.Image")
            {
                TypeString = subVarTypeString;
            }
            else
            {
                TypeString = varType.ToString();
            }
           
			// Strings take the element text as it stands, so an empty element gives an empty
			// string, not null.
			if (TypeString == "System.String")
			{
				subVar = subItem.InnerText;
			}
			else if (TypeString == "System.Drawing.Image")
            {
                // The content is base64 text; whitespace, such as the line breaks the save side
                // inserts, is ignored by Convert.FromBase64String. The memory stream is handed to
                // Image.FromStream and kept open, as an image read from a stream needs that stream
                // for its lifetime.
                byte[] bytImg = Convert.FromBase64String(subItem.InnerText);
                MemoryStream stm = new MemoryStream(bytImg);
                subVar = Image.FromStream(stm);
            }
			else if (varType.IsEnum == true) //Is it enum?
			{ 	// enums are value types and a class, so test for enum first
				// Enum text is matched ignoring case. Enum.Parse also accepts comma-separated flag
				// names and numeric text, and throws on anything else; that exception is not
				// caught here.
				subVar = Enum.Parse(varType, subItem.InnerText, true); 
			}	
			else if (varType.IsValueType == true)
			{	//is it a value type?
				// The Guid constructor parses the text and throws on malformed input, which
				// propagates from this method.
				if (TypeString == "System.Guid")
				{
					subVar = new System.Guid(subItem.InnerText);
				}
				else if (TypeString == "System.Drawing.Color")
                {
                    // The RGB attribute holds the ARGB integer written by
                    // SavePrimitiveTypeToElement. It is applied first so that it stands whenever
                    // the text is empty or the converter rejects it; non-empty text, such as a
                    // colour name, then replaces it through the shared ColorConverter. A failed
                    // conversion is logged, not thrown.
                    string colArgStr = XMLUtils.GetNodeAttributeText(subItem, "RGB");
                    subVar = Color.FromArgb(int.Parse(colArgStr));
                    try
                    {
                        
                        if (subItem.InnerText.Length > 0)
                        {
                            subVar = (Color)StaticColorConverter.ConvertFromString(subItem.InnerText);
                        }
                    }
                    catch
                    {
                        Logging.LogException();
                    }
                }
                else if (TypeString == "System.Double")
                {
                    // The literal NaN is checked before parsing. Other text has commas turned into
                    // dots and is parsed with the invariant culture, so "3,5" and "3.5" both give
                    // 3.5. Text that still fails, such as "1,234.5", which becomes "1.234.5",
                    // leaves subVar null.
                    if (subItem.InnerText == "NaN")
                    {
                        subVar = Double.NaN;
                    }
                    else
                    {
                        string dblStr = subItem.InnerText.Replace(",", ".");
                        double dblVar;
                        if (double.TryParse(dblStr, NumberStyles.Float, CultureInfo.InvariantCulture, out dblVar))
                        {
                            subVar = dblVar;
                        }
                    }
                }
                else if (TypeString == "System.Single" || TypeString == "System.Float")
                {
                    // Single follows the same rules as Double. The name System.Float is accepted
                    // alongside System.Single, as in SavePrimitiveTypeToElement.
                    if (subItem.InnerText == "NaN")
                    {
                        subVar = Single.NaN;
                    }
                    else
                    {
                        string sglStr = subItem.InnerText.Replace(",", ".");
                        float sglVar;
                        if (float.TryParse(sglStr, NumberStyles.Float, CultureInfo.InvariantCulture, out sglVar))
                        {
                            subVar = sglVar;
                        }
                    }
                }
                else if (TypeString == "System.DateTime")
                {
                    bool success = false;
                    // Three attempts in order: the UTC attribute read as a Windows file time,
                    // giving a DateTime of kind Utc; the element text converted with the current
                    // culture, since a null provider means the current culture; and the text
                    // converted with the invariant culture. Each attempt runs only if the earlier
                    // ones failed. If all fail the value becomes DateTime.Now and the error is
                    // logged.
                    string utcStr = XMLUtils.GetNodeAttributeText(subItem, "UTC");
                    if (utcStr != null && utcStr.Length > 0)
                    {
                        long utcTicks;
                        if (long.TryParse(utcStr, out utcTicks))
                        {
                            subVar = DateTime.FromFileTimeUtc(utcTicks);
                            success = true;
                        }
                    }
                    if (!success)
                    {
                        // try current culture first
                        // it might fail, if time zones are not specified
                        try
                        {
                            subVar = Convert.ChangeType(subItem.InnerText, varType, null);
                            success = true;
                        }
                        catch
                        {
                            Logging.LogException();
                        }
                    }
                    if (!success)
                    {
                        try
                        {
                            subVar = Convert.ChangeType(subItem.InnerText, varType, CultureInfo.InvariantCulture);
                            success = true;
                        }
                        catch
                        {
                            subVar = DateTime.Now;
                            Logging.LogException();
                        }
                    }

                }
                else
                {
                    // Remaining value types, such as integers, booleans and decimals, are
                    // converted from the text with the current culture; a failure is logged and
                    // leaves the result null.
                    try
                    {
                        subVar = Convert.ChangeType(subItem.InnerText, varType, null);
                    }
                    catch
                    {
                        Logging.LogException();
                    }
                }
            }
            else if (varType.IsClass == true)
            {	//must be an object... look for common base class of type ParamObject
				//(can't use isSubclassOf with generic params)
				Type paramType = null;
                // Walks the base-type chain comparing only the name after the last dot, so any
                // class with an ancestor named ParamObject counts, whatever its namespace.
                if (varType.IsClass == true)
                {
                    for (Type basetype = varType; basetype != null; basetype = basetype.BaseType)
                    {
                        if (CompareIgnoreNS(basetype.ToString(), "ParamObject") == true)
                        {
                            paramType = basetype;
                            break;
                        }
                    }
                }

                // paramType stays null when no ancestor is named ParamObject, and such classes go
                // to the error branch below.
                if (paramType != null)
                {	//is a param object
                    //get version attribute value
                    varType = XMLUtils.GetTypeFromNode(subItem);
                    // The node's TYPE names the concrete class that was saved, which may derive
                    // from the declared type, and it replaces varType here. A TYPE that resolves
                    // to a class outside the ParamObject chain throws rather than being
                    // instantiated.
                    if (varType != null && !IsParamObjectType(varType))
                    {
                        string errString = TaldaZo.Properties.Resources.ERR_XML_LOAD_TYPE_UNKNOWN;
                        throw new ApplicationException(errString + varType.ToString() + "!");
                    }

                    // Activator.CreateInstance needs a public parameterless constructor on the
                    // resolved class. When the TYPE could not be resolved, the GenericParamObject
                    // class from the ParamObject assembly is instantiated instead, so the
                    // element's members still load into an object.
                    subVar = varType == null ? null : Activator.CreateInstance(varType);
                    if (subVar == null)
                    {
                        // generic param
                        // try loading the class from ParamObject dll
                        Assembly typeAssembly = Assembly.Load("ParamObject"); //load the assembly
                        Type subVarType = typeAssembly.GetType("GenericParamObject", false);
                        subVar = Activator.CreateInstance(subVarType);
                    }

                    if (subVar != null)
                    {
                        // Recursion into LoadObject fills the new instance from the element's own
                        // VAR and PARAM children; the cast holds because VAR and PARAM nodes are
                        // elements.
                        LoadObject((XmlElement)subItem, subVar);
                    }
                }
                else
                {
                    // Classes that neither derive from ParamObject nor are strings or images
                    // cannot be loaded, and the error names the type.
                    string errString = TaldaZo.Properties.Resources.ERR_XML_LOAD_TYPE_UNKNOWN;
                    throw new ApplicationException(errString + TypeString + "!");
                }
			}
			else
			{
				// Types that are neither value types nor classes, such as interfaces, end here
				// with the same error.
				string errString = TaldaZo.Properties.Resources.ERR_XML_LOAD_TYPE_UNKNOWN;
                throw new ApplicationException(errString + TypeString + "!");
			}
			return subVar;
        }
        /// <summary>
        /// True when the type or any ancestor has ParamObject as the name after its last dot, the
        /// same test LoadVariable and the save methods apply inline.
        /// </summary>
        private static bool IsParamObjectType(Type type)
        {
            for (Type basetype = type; basetype != null; basetype = basetype.BaseType)
            {
                if (CompareIgnoreNS(basetype.ToString(), "ParamObject"))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Rebuilds a rank-1 or rank-2 array from an element written by SaveObject, using LEN and
        /// RANK and, for rank 2, ROWS and COLS. Returns null when TYPE lacks brackets or the
        /// element has no items, so an array saved empty loads as null and the caller leaves the
        /// member as the new instance set it. Any rank other than 1 or 2 throws.
        /// </summary>
        private static Array LoadArray (XmlNode child, Type arrayType)
        {
            Array arr = null;
            string strType = XMLUtils.GetNodeAttributeText(child, "TYPE");
            if (strType.IndexOf("[") < 0 || child.ChildNodes.Count == 0 || strType.IndexOf("]") < 0) return arr;
            Type elementType = arrayType.GetElementType();
            // The first item that was not null carries the TYPE; with none, the array's own type tells.
            XmlNode typedNode = child.SelectSingleNode("*[@TYPE]");
            // An element type other than a class named ParamObject is replaced by the first typed
            // item's type. A ParamObject element type is kept, because its items may be different
            // subclasses and an array typed after the first item could not hold the others. If the
            // item's type cannot be resolved, the declared element type is restored just below.
            if (!XMLUtils.CompareIgnoreNS(elementType.ToString(), "ParamObject") && typedNode != null)
            {
                elementType = XMLUtils.GetTypeFromNode(typedNode);
            }
            if (elementType == null)
            {
                elementType = arrayType.GetElementType();
            }

            string strLen = XMLUtils.GetNodeAttributeText(child, "LEN");
            // LEN, RANK, ROWS and COLS are read with int.Parse, so a missing or non-numeric
            // attribute throws. LEN sets the length only for rank 1.
            int arrLen = int.Parse(strLen);
            string strRank = XMLUtils.GetNodeAttributeText(child, "RANK");
            int arrRank = int.Parse(strRank);
            if (arrRank == 1)
            {
                arr = Array.CreateInstance (elementType, arrLen);
                int indx = 0;
                foreach (XmlNode grandchild in child.ChildNodes)
                {
                    // NULL elements, written by SaveEachArrayItem for null items, keep their slot
                    // so later items stay at their saved index. Other items load with the chosen
                    // element type, which is why only the first array item needs a TYPE; more
                    // children than LEN would make SetValue throw.
                    object arrObj = grandchild.Name == "NULL" ? null : LoadVariable(elementType, grandchild);
                    arr.SetValue(arrObj, indx++);
                }
            }
            else if (arrRank == 2)
            {
                // Rank 2 fills row by row, the order foreach walks a two-dimensional array on
                // save. Example: ROWS=2, COLS=3 places six children at (0,0), (0,1), (0,2), (1,0),
                // (1,1), (1,2).
                string strRows = XMLUtils.GetNodeAttributeText(child, "ROWS");
                int rows = int.Parse(strRows);
                string strCols = XMLUtils.GetNodeAttributeText(child, "COLS");
                int cols = int.Parse(strCols);
                arr = Array.CreateInstance(elementType, rows, cols);
                int rowIndx = 0, colsIndx = 0;
                foreach (XmlNode grandchild in child.ChildNodes)
                {
                    object arrObj = grandchild.Name == "NULL" ? null : LoadVariable(elementType, grandchild);
                    arr.SetValue(arrObj, rowIndx, colsIndx++);
                    if (colsIndx >= cols)
                    {
                        colsIndx = 0;
                        rowIndx++;
                    }
                }
            }
            else
            {
                string exceptMessage = TaldaZo.Properties.Resources.ERR_XML_LOAD_ARRAY_DIM;
				throw new ApplicationException(exceptMessage);
            }
            return arr;
        }
		/// <summary>
		/// Loads each object/variable/list with the value/properties stored in the parameter xmlnode.
		/// </summary>
		/// <param name="xmlObj"></param>
		/// <param name="ThisObj"></param>
		public static void LoadObject(XmlElement xmlObj, object ThisObj)
        {

            // Fills an existing instance rather than creating one; members with no matching
            // element keep their current values. For each field, then each property, the first VAR
            // or PARAM child whose NAME equals the member name is used. No ParamAttribute check is
            // made, so any member whose name matches an element is set.
            FieldInfo[] fields;
            PropertyInfo[] properties;
            Type objType = ThisObj.GetType();

            // The binding flags match those of SaveObject. FlattenHierarchy affects only static
            // members, so with Instance this returns the type's own fields plus non-private
            // inherited ones; private fields declared in base classes are neither saved nor
            // loaded.
            fields = objType.GetFields(BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (FieldInfo fieldinfo in fields)
            {
                XmlNodeList childNodes = xmlObj.ChildNodes;
                Boolean propFound = false;

                foreach (XmlNode child in childNodes)
                {
                    if ((child.Name == "VAR") || (child.Name == "PARAM"))
                    {
                        string nameString = XMLUtils.GetNodeAttributeText(child, "NAME");
                        string fieldString = fieldinfo.FieldType.ToString();

                        if (nameString == fieldinfo.Name)
                        {
                            string typeNameString = XMLUtils.GetNodeAttributeText(child, "TYPE");
                            // Type.GetType resolves only names from mscorlib or this assembly, so
                            // stored types from elsewhere fall back to the declared field type.
                            // The resolved type picks the branch below and is what LoadVariable
                            // and LoadArray receive.
                            Type variableType = Type.GetType(typeNameString);
                            if (variableType == null)
                            {
                                variableType = fieldinfo.FieldType;
                            }

                            if (fieldinfo.FieldType.IsClass == true)
                            {	// check for generic List or ListWithEvents
                                // Lists are recognised by type name: any field type whose name
                                // contains Generic.List, or exactly ArrayList. A new list of the
                                // declared type is created and filled, items whose value loads as
                                // null are dropped, and the branch ends the search for this field
                                // even when the created object is not an IList.
                                if (fieldString.IndexOf("Generic.List") >= 0 || fieldString == "System.Collections.ArrayList")
                                {
                                    object listObject = Activator.CreateInstance(fieldinfo.FieldType);
                                    IList list = listObject as IList; //class now supports the IList interface (type cast)

                                    if (list != null)
                                    {
                                        if (child.ChildNodes.Count > 0)
                                        {
                                            foreach (XmlNode grandchild in child.ChildNodes)
                                            {
                                                // Passing null makes LoadVariable resolve each item
                                                // from its own TYPE attribute, which is why the save
                                                // side writes TYPE on every list item.
                                                object listValue = XMLUtils.LoadVariable(null, grandchild); //pass null to type
                                                if (listValue != null)
                                                {
                                                    list.Add(listValue);
                                                }
                                            }
                                        }
                                        fieldinfo.SetValue(ThisObj, list);
                                    }
                                    propFound = true;
                                    break;
                                }
                            }
                            // ListWithEvents is filled through its generic ICollection Add, found
                            // by GetObjMethodIColAdd and called by reflection. Without such an Add
                            // the field is left unchanged; an empty saved list still assigns a new
                            // empty instance.
                            if (fieldinfo.FieldType.IsClass == true
                                && fieldString.IndexOf("TaldaZo.ListWithEvents") >= 0)
                            {	// check for generic ListWithEvents?
                                object listObject = Activator.CreateInstance(fieldinfo.FieldType);
                                {
                                    System.Reflection.MethodInfo invokeAdd = XMLUtils.GetObjMethodIColAdd(listObject, fieldinfo.FieldType); //specify the Add method there

                                    if (invokeAdd != null)
                                    {
                                        if (child.ChildNodes.Count > 0)
                                        {
                                            foreach (XmlNode grandchild in child.ChildNodes)
                                            {
                                                object listValue = XMLUtils.LoadVariable(null, grandchild); //pass null to type
                                                if (listValue != null)
                                                {
                                                    invokeAdd.Invoke(listObject, new object[] { listValue });
                                                }
                                            }
                                        }
                                        fieldinfo.SetValue(ThisObj, listObject);
                                    }
                                }
                            }
                            else if (fieldinfo.FieldType.IsArray == true)
                            {
                                // The stored TYPE, when resolvable, is passed as the array type; a
                                // null result leaves the field as it was.
                                Array arr = LoadArray(child, variableType);
                                if (arr != null)
                                {
                                    fieldinfo.SetValue(ThisObj, arr);
                                }
                            }
                            else if (variableType.FullName.Contains("Generic.Dictionary"))
                            {
                                // Dictionaries are recognised by the type's full name. Keys come
                                // back as strings from each item's KEY attribute, matching the
                                // save side, which writes only string-keyed dictionaries, and
                                // values load by their own TYPE. Items whose value loads as null
                                // are skipped, and Add throws on a repeated key.
                                object dictObj = Activator.CreateInstance(fieldinfo.FieldType);
                                IDictionary dict = dictObj as IDictionary;
                                if (dict != null)
                                {
                                    if (child.ChildNodes.Count > 0)
                                    {
                                        foreach (XmlNode grandchild in child.ChildNodes)
                                        {
                                            string dictKey = XMLUtils.GetNodeAttributeText(grandchild, "KEY");
                                            object dictValue = XMLUtils.LoadVariable(null, grandchild); //pass null to type
                                            if (dictValue != null)
                                            {
                                                dict.Add(dictKey, dictValue);
                                            }
                                        }
                                    }
                                    fieldinfo.SetValue(ThisObj, dict);
                                }
                            }
                            else if (variableType.FullName.IndexOf("System.Object") >= 0)
                            {	//is a generic field - sub-type tells the subtype - get it from the attribute value
                                // An object-typed member carries a SUBTYPE attribute naming the
                                // stored value's type; only primitives and strings are loaded this
                                // way, and anything else raises NotSupportedException.
                                string subTypeName = XMLUtils.GetNodeAttributeText(child, "SUBTYPE");
                                Type TST = Type.GetType(subTypeName);
                                if (TST.IsPrimitive || subTypeName == "System.String")
                                {
                                    object fieldValue = XMLUtils.LoadVariable(TST, child);
                                    fieldinfo.SetValue(ThisObj, fieldValue);
                                }
                                else
                                {
                                    throw new System.NotSupportedException("\"" + subTypeName + "\" as System.Object");
                                }
                            }
                            else if (variableType != null)
                            {
                                // Every other type, value types, strings, enums, images and
                                // ParamObject classes, goes through LoadVariable with the element
                                // itself, whose text or children hold the value.
                                object fieldValue = XMLUtils.LoadVariable(variableType, child);
                                fieldinfo.SetValue(ThisObj, fieldValue);
                            }
                            else
                            {
                                string exceptMessage = TaldaZo.Properties.Resources.ERR_XML_LOAD_TYPE_UNKNOWN;
                                throw new ApplicationException(exceptMessage + typeNameString + "!");
                            }
                            // A match ends the scan of children for this field, so a later element
                            // with the same NAME is ignored.
                            propFound = true;
                            break;
                        }// if (nameString == fieldinfo.Name)
                    }
                    if (propFound)
                    {
                        break;
                    }
                } // foreach xml child node
            }// foreach field


            // Properties are matched after all fields, so a property setter that writes a field
            // overrides what the field loop stored there.
            properties = objType.GetProperties(BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.SetProperty);

            foreach (PropertyInfo propinfo in properties)
            {
                XmlNodeList childNodes = xmlObj.ChildNodes;
                Boolean propFound = false;

                foreach (XmlNode child in childNodes)
                {
                    if ((child.Name == "VAR") || (child.Name == "PARAM"))
                    {
                        // if this is an object or field element
                        // parse the attributes

                        string nameString = XMLUtils.GetNodeAttributeText(child, "NAME");

                        if (nameString == propinfo.Name)
                        {
                            string typeNameString = XMLUtils.GetNodeAttributeText(child, "TYPE");

                            // As with fields, an unresolvable TYPE falls back to the declared
                            // property type. When the resolved type is not assignable to the
                            // property, nothing is set and the scan goes on with later children,
                            // so a later element of the same name can still match.
                            Type variableType = Type.GetType(typeNameString);
                            if (variableType == null)
                            {
                                variableType = propinfo.PropertyType;
                            }
                            // The stored type is the value's own, which may derive from the declared one.
                            if (propinfo.PropertyType.IsAssignableFrom(variableType))
                            {
                                if (propinfo.PropertyType.IsClass == true)
                                {	// check for generic List or ListWithEvents
                                    // Same list rule as for fields: a new list of the declared
                                    // property type, each item loaded by its own TYPE, null values
                                    // dropped.
                                    if (propinfo.PropertyType.ToString().IndexOf("Generic.List") >= 0 || propinfo.PropertyType.ToString() == "System.Collections.ArrayList")
                                    {
                                        object listObject = Activator.CreateInstance(propinfo.PropertyType);
                                        IList list = listObject as IList; //class supports the IList interface (type cast)

                                        if (child.ChildNodes.Count > 0)
                                        {
                                            foreach (XmlNode grandchild in child.ChildNodes)
                                            {
                                                object listValue = XMLUtils.LoadVariable(null, grandchild); //pass null to type
                                                if (listValue != null)
                                                {
                                                    list.Add(listValue);
                                                }
                                            }
                                        }
                                        propinfo.SetValue(ThisObj, list, null);

                                        propFound = true;
                                        break;
                                    }
                                }
                                if (propinfo.PropertyType.IsClass == true
                                && propinfo.PropertyType.ToString().IndexOf("TaldaZo.ListWithEvents") >= 0)
                                {	// list with class items derived from ParamObject

                                    // The property is assigned only inside the item check, so an
                                    // empty saved ListWithEvents leaves the property's current
                                    // value, whereas the field loop assigns an empty list.
                                    object listObject = Activator.CreateInstance(propinfo.PropertyType);
                                    {
                                        System.Reflection.MethodInfo invokeAdd = XMLUtils.GetObjMethodIColAdd(listObject, propinfo.PropertyType); //specify the Add method there

                                        if (invokeAdd != null)
                                        {
                                            if (child.ChildNodes.Count > 0)
                                            {
                                                foreach (XmlNode grandchild in child.ChildNodes)
                                                {
                                                    object listValue = XMLUtils.LoadVariable(null, grandchild); //pass null to type
                                                    if (listValue != null)
                                                    {
                                                        invokeAdd.Invoke(listObject, new object[] { listValue });
                                                    }
                                                }

                                                propinfo.SetValue(ThisObj, listObject, null);
                                            }
                                        }
                                    }
                                }
                                else if (propinfo.PropertyType.IsArray == true)
                                {
                                    Array arr = LoadArray(child, variableType);
                                    if (arr != null)
                                    {
                                        propinfo.SetValue(ThisObj, arr, null);
                                    }
                                }
                                else if (variableType.FullName.IndexOf("System.Object") >= 0)
                                {	//is a generic field - sub-type tells the subtype - get it from the attribute value
                                    string subTypeName = XMLUtils.GetNodeAttributeText(child, "SUBTYPE");
                                    Type TST = Type.GetType(subTypeName);
                                    if (TST.IsPrimitive || subTypeName == "System.String")
                                    {

                                        object fieldValue = XMLUtils.LoadVariable(TST, child);
                                        propinfo.SetValue(ThisObj, fieldValue, null);
                                    }
                                    else
                                    {
                                        throw new System.NotSupportedException("\"" + subTypeName + "\" as System.Object");
                                    }
                                }
                                else if (variableType != null)
                                {
                                    object fieldValue = XMLUtils.LoadVariable(variableType, child);
                                    // PropertyInfo.SetValue throws for a property without a
                                    // setter, so only writable properties can be loaded this way.
                                    propinfo.SetValue(ThisObj, fieldValue, null);
                                }
                                else
                                {
                                    string exceptMessage = TaldaZo.Properties.Resources.ERR_XML_LOAD_TYPE_UNKNOWN;
                                    throw new ApplicationException(exceptMessage + typeNameString + "!");
                                }
                                propFound = true;
                                break;
                            }
                        }// if (nameString == propinfo.Name)
                    }
                    if (propFound)
                    {
                        break;
                    }
                } // foreach xml child node
            }// foreach field
        }

        /// <summary>
        /// Finds the Add method of the first implemented interface whose name contains
        /// Generic.ICollection, by looking for "Add(" in each method's text, such as "Void
        /// Add(Lab.Item)". The MethodInfo belongs to the interface, and invoking it on the list
        /// object runs the list's implementation. Returns null when there is no such interface or
        /// method. GetInterfaces has no fixed order, so with several ICollection&lt;T&gt;
        /// interfaces the one chosen is not fixed.
        /// </summary>
        internal static MethodInfo GetObjMethodIColAdd(object objGenericICollection, Type objType)
        {

            System.Type[] interfts = objType.GetInterfaces();
            int i = 0;
            for (; i < interfts.Length; i++)
            {
                if (interfts[i].ToString().IndexOf("Generic.ICollection") >= 0) break;
            }
            if (i < interfts.Length)
            {
                Type ICollectTypeInterface = interfts[i];
                MethodInfo[] minfs = ICollectTypeInterface.GetMethods();
                int j = 0;
                for (; j < minfs.Length; j++)
                {
                    if (minfs[j].ToString().IndexOf("Add(") >= 0) break;
                }

                if (j >= minfs.Length)
                    return null;

                return minfs[j];

            }
            return null;
        }

        #endregion
        #region save xml
        /// <summary>
        /// Writes ASY only when the assembly's simple name differs from the type's namespace, the
        /// assembly GetTypeFromNode guesses when ASY is absent. Example: Lab.Filters.Smooth in
        /// assembly Lab.Filters writes nothing; the same type in assembly Tools writes ASY="Tools".
        /// </summary>
        public static void AddAssyNameAttribute(Type childType, XmlElement element)
        {
            string typeString = childType.ToString();
            string Asyname = childType.Assembly.FullName;
            // The simple name is the text of Assembly.FullName before its first comma, which drops
            // the version, culture and key token.
            Asyname = Asyname.Substring(0, Asyname.IndexOf(','));
            int lastIndex = typeString.LastIndexOf('.');
            // A type name without a dot gets an empty namespace, which differs from any non-empty
            // assembly name, so such types always get ASY.
            string refTypeString = lastIndex < 0 ? string.Empty : typeString.Substring(0, lastIndex);

            if (Asyname != refTypeString) //only add the attribute if it is necessary- not from the already referenced assembly
            {
                element.SetAttribute("ASY", Asyname);
            }
        }
        /// <summary>
        /// Shared by SavePrimitiveTypeToElement and LoadVariable, so colours are written and read
        /// with the same converter.
        /// </summary>
        private static ColorConverter StaticColorConverter = new ColorConverter();

        /// <summary>
        /// Writes a simple value into an element's text, adding attributes for colours and dates; a
        /// null value writes nothing and leaves an empty element. ValueTypeString picks the format,
        /// and LoadVariable reverses each case.
        /// </summary>
        internal static void SavePrimitiveTypeToElement(XmlElement arg, object ValueObj, string ValueTypeString)
        {
            // everything that can be converted to a string should be OK

            if (ValueObj != null)
            {
                // Color is a special case
                if (ValueTypeString == "System.Drawing.Color")
                {
                    // The ARGB integer in RGB is exact; the converter text, a name such as Red for
                    // known colours or a component list otherwise, is what LoadVariable prefers
                    // when present.
                    Color ColVal = (Color)ValueObj;
                    arg.SetAttribute("RGB", ColVal.ToArgb().ToString());
                    arg.InnerText = XMLUtils.StaticColorConverter.ConvertToString(ValueObj);
                }
                else if (ValueTypeString == "System.Double")
                {
                    // The invariant culture keeps the decimal point a dot, without group
                    // separators, and writes NaN as the literal NaN that LoadVariable tests for.
                    arg.InnerText = ((double)ValueObj).ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                else if (ValueTypeString == "System.Float" || ValueTypeString == "System.Single")
                {
                    arg.InnerText = ((float)ValueObj).ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    if (ValueTypeString == "System.DateTime" &&  ValueObj is DateTime)
                    {
                        // A date is stored twice: as a UTC file time, which LoadVariable tries
                        // first, and as culture-dependent text used only when UTC is missing or
                        // unreadable. A zero-tick value, DateTime.MinValue, gets the current time
                        // in UTC instead. Conversion errors are logged and leave the element text
                        // unset.
                        DateTime date = (DateTime)ValueObj;
                        try
                        {
                            // invariant culture fails to parse DateTime with time zone
                            // to avoid problems set UTC tics as attribute
                            if (date.Ticks > 0)
                            {
                                // ToFileTimeUtc counts 100-nanosecond intervals from the Windows
                                // file-time origin and is written as a decimal integer that
                                // FromFileTimeUtc reads back.
                                arg.SetAttribute("UTC", date.ToFileTimeUtc().ToString());
                            }
                            else
                            {
                                // invalid DateTime
                                arg.SetAttribute("UTC", DateTime.Now.ToFileTimeUtc().ToString());
                            }
                            arg.InnerText = ValueObj.ToString();
                        }
                        catch
                        {
                            Logging.LogException();
                        }
                    }
                    else
                    {
                        try
                        {
                            // Remaining types, such as integers, booleans, enums, Guids and
                            // strings, use ToString; enums give their names, which Enum.Parse
                            // reads back.
                            arg.InnerText = ValueObj.ToString();
                        }
                        catch
                        {
                            Logging.LogException();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Appends one array or list item to arg, choosing the form by the item's runtime type: a
        /// VAR with text for value types and strings, a VAR with base64 for images, and a nested
        /// PARAM from SaveObject for ParamObject classes. Other classes write nothing. IsList
        /// selects list rules and IsFirst marks the first array item.
        /// </summary>
        public static void SaveEachArrayItem(XmlDocument xmlDoc, object child, XmlElement arg, bool IsList, bool IsFirst)
        {
            // A list writes nothing for a null item, matching LoadObject, which drops null list
            // values anyway.
            if (child == null)
            {
                // an array keeps the place of a null item, so the items after it load at their own index
                if (!IsList) arg.AppendChild(xmlDoc.CreateElement("NULL"));
                return;
            }
            Type childtype = child.GetType();
            string childTypeString = childtype.ToString();
            var childasImage = child as Image;

            if ((childtype.IsValueType == true)  || (childtype.IsClass == true && childTypeString == "System.String"))
            {
                XmlElement grandchild = xmlDoc.CreateElement("VAR");
                // List items always carry TYPE because LoadObject loads them with a null type;
                // array items need it only on the first, which LoadArray reads to pick the element
                // type. The test amounts to IsList or IsFirst.
                if(IsList || (IsFirst && !IsList)) //always need type in list
                    grandchild.SetAttribute("TYPE", childTypeString);
                // Types outside System, such as user enums and structs, may get an ASY attribute
                // so GetTypeFromNode can find their assembly.
                if(!childTypeString.StartsWith("System."))
                {
                    XMLUtils.AddAssyNameAttribute(childtype, grandchild);
                }
                XMLUtils.SavePrimitiveTypeToElement(grandchild, child, childTypeString);
                arg.AppendChild(grandchild);
            }
            else if (childasImage != null)
            {
                XmlElement grandchild = xmlDoc.CreateElement("VAR");
                grandchild.SetAttribute("TYPE", "System.Drawing.Image");
                MemoryStream stream = new MemoryStream();
                // MemoryBmp marks an image created in memory, which has no encoder to save with,
                // so such images are written as PNG while others keep their own format. The base64
                // text gets a line break every 76 characters, which decoding ignores.
                childasImage.Save(stream, childasImage.RawFormat.Equals(ImageFormat.MemoryBmp) ? ImageFormat.Png : childasImage.RawFormat);
                grandchild.InnerText = System.Convert.ToBase64String(stream.ToArray(), System.Base64FormattingOptions.InsertLineBreaks);
                arg.AppendChild(grandchild);
            }
            else if (childtype.IsClass == true)
            {
                // The ParamObject test walks the base chain by name; the item becomes its own
                // PARAM element with TYPE and members but no NAME.
                for (Type basetype = childtype; basetype != null; basetype = basetype.BaseType)
                {
                    if (CompareIgnoreNS(basetype.ToString(), "ParamObject") == true)
                    {
                        XmlElement grandchild = XMLUtils.SaveObject(xmlDoc, child, "PARAM");
                        arg.AppendChild(grandchild);
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Uses the same element forms as SaveEachArrayItem, but every item gets KEY and, for value
        /// types and strings, always TYPE, because LoadObject reads each dictionary value with a
        /// null type. A null value writes nothing, so its key is not saved either.
        /// </summary>
        public  static void SaveEachDictionaryItem(XmlDocument xmlDoc, object child, string key, XmlElement arg)
        {
            if (child == null) return;
            Type childtype = child.GetType();
            string childTypeString = childtype.ToString();
            var childasImage = child as Image;

            if ((childtype.IsValueType == true) || (childtype.IsClass == true && childTypeString == "System.String"))
            {
                XmlElement grandchild = xmlDoc.CreateElement("VAR");
                grandchild.SetAttribute("KEY", key);
                grandchild.SetAttribute("TYPE", childTypeString);
                if (!childTypeString.StartsWith("System."))
                {
                    XMLUtils.AddAssyNameAttribute(childtype, grandchild);
                }
                XMLUtils.SavePrimitiveTypeToElement(grandchild, child, childTypeString);
                arg.AppendChild(grandchild);
            }
            else if (childasImage != null)
            {
                XmlElement grandchild = xmlDoc.CreateElement("VAR");
                grandchild.SetAttribute("KEY", key);
                grandchild.SetAttribute("TYPE", "System.Drawing.Image");
                MemoryStream stream = new MemoryStream();
                childasImage.Save(stream, childasImage.RawFormat.Equals(ImageFormat.MemoryBmp) ? ImageFormat.Png : childasImage.RawFormat);
                grandchild.InnerText = System.Convert.ToBase64String(stream.ToArray(), System.Base64FormattingOptions.InsertLineBreaks);
                arg.AppendChild(grandchild);
            }
            else if (childtype.IsClass == true)
            {
                for (Type basetype = childtype; basetype != null; basetype = basetype.BaseType)
                {
                    if (CompareIgnoreNS(basetype.ToString(), "ParamObject") == true)
                    {
                        XmlElement grandchild = XMLUtils.SaveObject(xmlDoc, child, "PARAM");
                        // KEY is set after SaveObject has built the element, next to the TYPE and
                        // ASY it already holds.
                        grandchild.SetAttribute("KEY", key);
                        arg.AppendChild(grandchild);
                        break;
                    }
                }
            }
        }
		/// <summary>
		/// Builds an element named XmlObjName for ThisObj, with TYPE set to its full type name and
		/// ASY when needed, then appends a child for each marked field and property holding a
		/// non-null value, fields first. Nested ParamObject values recurse into SaveObject. Members
		/// holding null are left out, so after LoadObject they keep whatever the new instance gave
		/// them. The returned element is not appended anywhere; the caller attaches it.
		/// </summary>
		public static XmlElement SaveObject(XmlDocument xmlDoc, object ThisObj, string XmlObjName)
		{
			FieldInfo[] fields;
			PropertyInfo[] properties;
			Type objType = ThisObj.GetType();

			fields = objType.GetFields(BindingFlags.FlattenHierarchy |BindingFlags.Instance  |BindingFlags.Public|BindingFlags.NonPublic);
			var objRes = xmlDoc.CreateElement(XmlObjName);

			// TYPE uses FullName here but ToString for members; for non-generic types both give
			// the same text.
			objRes.SetAttribute("TYPE", objType.FullName);
			if (!objType.Name.StartsWith("System."))
			{
				XMLUtils.AddAssyNameAttribute(objType, objRes);
			}
			foreach (FieldInfo fieldinfo in fields)
			{
                bool isParamField = false;
				// Attributes are matched by the name after the last dot of their type, as
				// Attribute.ToString returns the type name; ParamAttribute and
				// PersistOnlyAttribute both mark a member for saving.
				var fieldAttributes = Attribute.GetCustomAttributes(fieldinfo);
				if (fieldAttributes.Length > 0)
				{
					foreach (Attribute fieldAttrib in fieldAttributes)
					{
						if (CompareIgnoreNS(fieldAttrib.ToString(),"ParamAttribute") || CompareIgnoreNS(fieldAttrib.ToString(), "PersistOnlyAttribute"))
						{
							isParamField = true;
							break;
						}
					}
				}
				if (isParamField == true)
				{
					var value = fieldinfo.GetValue(ThisObj);
					if (value != null)
					{
						var valueType = value.GetType();
						var valueTypeString = valueType.ToString();
						var var = xmlDoc.CreateElement("VAR");
						// TYPE is the runtime type, which may be more derived than the declared
						// field type; LoadObject and LoadVariable use it to rebuild the concrete
						// class.
						var.SetAttribute("TYPE", valueTypeString);
						if (!valueTypeString.StartsWith("System."))
						{
							XMLUtils.AddAssyNameAttribute(valueType, var);
						}
						var.SetAttribute("NAME", fieldinfo.Name);


                        // Value types and strings go straight to SavePrimitiveTypeToElement; every
                        // other value is sorted by the branches below.
                        if ((valueType.IsValueType == true)
						     || (valueType.IsClass == true && valueType.ToString() == "System.String"))
						{

							XMLUtils.SavePrimitiveTypeToElement(var, value, valueTypeString);
							objRes.AppendChild(var);
						}
						else
						{
						    if (valueType.IsClass)
						    {
						        // Collections recognised by type name write each item into this
						        // VAR with list rules, TYPE on every item and nulls skipped. An
						        // object that is not an IList is enumerated instead. continue
						        // skips the remaining branches once the collection is written.
						        if (valueTypeString.IndexOf("Generic.List") >= 0 || valueTypeString.IndexOf("TaldaZo.ListWithEvents") >= 0 || valueTypeString == "System.Collections.ArrayList")
						        {
						            {
						                object listObject = fieldinfo.GetValue(ThisObj);
						                IList list = listObject as IList;
						                if (list != null)
						                {
						                    foreach (var child in list)
						                    {
						                        XMLUtils.SaveEachArrayItem(xmlDoc, child, var, true, false);
						                    }
						                    objRes.AppendChild(var);
						                }
						                else
						                {
						                    var enumerable = listObject as IEnumerable;
						                    if (enumerable != null)
						                    {
						                        var enumerator = enumerable.GetEnumerator();
						                        while (enumerator.MoveNext())
						                        {
						                            XMLUtils.SaveEachArrayItem(xmlDoc, enumerator.Current, var, true, false);
						                        }
						                        objRes.AppendChild(var);
						                    }
						                }
						            }
						            continue;
						        }
						    }
						    // Arrays record LEN and RANK, plus ROWS and COLS for more than one
						    // dimension, taken from upper bounds and so counting from zero.
						    // Example: an int[2,3] writes LEN=6, RANK=2, ROWS=2, COLS=3 and six
						    // VAR items, only the first with TYPE.
						    if (valueType.IsArray)	
						    {			//is an array
						        object arrayObject = fieldinfo.GetValue(ThisObj);
						        Array arr = arrayObject as Array;
						        if (arr != null)
						        {
						            int numInry = arr.Length;
						            var.SetAttribute("LEN", numInry.ToString());
						            int rnk = arr.Rank;
						            var.SetAttribute("RANK", rnk.ToString());
						            if (rnk > 1)
						            {
						                int rows = arr.GetUpperBound(0) + 1;	
						                var.SetAttribute("ROWS", rows.ToString());
						                int cols = arr.GetUpperBound(1) + 1;	
						                var.SetAttribute("COLS", cols.ToString());
						            }
						            // foreach walks the last dimension fastest, the row-by-row
						            // order LoadArray uses to put items back.
						            bool first = true;
						            foreach (var child in arr)
						            {
						                XMLUtils.SaveEachArrayItem(xmlDoc, child, var, false, first);
						                first = false;
						            }
						            objRes.AppendChild(var);
						        }
						    }
						    else if (valueTypeString == "System.Drawing.Image"  || fieldinfo.FieldType.ToString() == "System.Drawing.Image")
						    {
						        object child = fieldinfo.GetValue(ThisObj);
						        var childAsImage = child as Image;
						        if (childAsImage != null)
						        {
						            MemoryStream stream = new MemoryStream();
						            // TYPE is overwritten with System.Drawing.Image because Image
						            // is abstract, so the runtime type is a subclass such as
						            // Bitmap, and LoadVariable decodes images only under that
						            // exact name.
						            var.SetAttribute("TYPE", "System.Drawing.Image");
						            childAsImage.Save(stream, childAsImage.RawFormat.Equals(ImageFormat.MemoryBmp) ? ImageFormat.Png : childAsImage.RawFormat);
						            var.InnerText = System.Convert.ToBase64String(stream.ToArray(), System.Base64FormattingOptions.InsertLineBreaks);
						            objRes.AppendChild(var);
						        }
						    }
						    else if (valueType.IsClass == true && valueTypeString == "System.Object")
						    {	// generic object - get type info for it
						        {
						            var value2 = fieldinfo.GetValue(ThisObj);
						            var propValueType = value2.GetType();
						            if (propValueType.IsPrimitive || propValueType.FullName == "System.String")
						            {
						                valueTypeString = propValueType.FullName;
						                var.SetAttribute("SUBTYPE", valueTypeString);
						                XMLUtils.SavePrimitiveTypeToElement(var, value2, valueTypeString);
						                objRes.AppendChild(var);
						            }
						        }
						    }
						    else if (valueType.IsClass == true && valueTypeString.Contains("Generic.Dictionary"))
						    {
						        {
						            var objValue = fieldinfo.GetValue(ThisObj);
						            var dict = objValue as System.Collections.IDictionary;
						            // Only dictionaries whose first generic argument is string are
						            // written; others produce no element. A Dictionary enumerates
						            // its Keys and Values in matching order, so advancing both
						            // enumerators together pairs each key with its value.
						            var valueActualType = dict.GetType();
						            Type[] genType = valueActualType.GetGenericArguments();
						            var dictKeyName = genType[0].ToString();
						            if (dictKeyName == "System.String")
						            {
						                var keys = dict.Keys.GetEnumerator();
						                var vals = dict.Values.GetEnumerator();
						                if (keys != null)
						                {
						                    string key;
						                    object val;
						                    keys.Reset();
						                    vals.Reset();
						                    while (keys.MoveNext())
						                    {
						                        vals.MoveNext();
						                        key = keys.Current as string;
						                        val = vals.Current;
						                        XMLUtils.SaveEachDictionaryItem(xmlDoc, val, key.ToString(), var);
						                    }
						                    objRes.AppendChild(var);
						                }
						            }
						        }
						    }
						    else if (valueType.IsClass == true)
						    {	//must be an object- look for common base class of type ParamObject
						        //(can't use isSubclassOf with generic params)
						        for (Type basetype = valueType; basetype != null; basetype = basetype.BaseType)
						        {
						            // A ParamObject value becomes its own PARAM element carrying
						            // NAME, and the VAR built above is not appended. Classes
						            // outside that chain, beyond the cases above, are not saved.
						            if (CompareIgnoreNS(basetype.ToString(), "ParamObject") == true)
						            {	//next level of this.class
						                var child = fieldinfo.GetValue(ThisObj);
						                XmlElement grandchild = XMLUtils.SaveObject(xmlDoc, child, "PARAM");
						                grandchild.SetAttribute("NAME", fieldinfo.Name);
						                if (!valueTypeString.StartsWith("System."))
						                {
						                    XMLUtils.AddAssyNameAttribute(valueType, grandchild);
						                }
						                objRes.AppendChild(grandchild);
						                break;
						            }
						        }
						    }
						}
					}
				}	// if paramfield
			}
			// Properties are written after the fields with the same attribute test and element
			// forms, read through their getters.
			properties = objType.GetProperties(BindingFlags.FlattenHierarchy |BindingFlags.Instance|BindingFlags.Public |BindingFlags.NonPublic |BindingFlags.SetProperty);

			foreach (PropertyInfo propinfo in properties)
			{
                bool isParamProp = false;
				object[] propAttributes = Attribute.GetCustomAttributes(propinfo);
				if (propAttributes.Length > 0)
				{
					foreach (Attribute propAttrib in propAttributes)
					{
						if (CompareIgnoreNS(propAttrib.ToString(),"ParamAttribute") || CompareIgnoreNS(propAttrib.ToString(),"PersistOnlyAttribute"))
						{
							isParamProp = true;
							break;
						}
					}
				}
				if (isParamProp == true)
				{
					var value = propinfo.GetValue(ThisObj, null);
					if (value != null)
					{
						var valueType = value.GetType();
						var valueTypeString = valueType.ToString();
						XmlElement var = xmlDoc.CreateElement("VAR");
						var.SetAttribute("TYPE", valueTypeString);
						if (!valueTypeString.StartsWith("System."))
						{
							XMLUtils.AddAssyNameAttribute(valueType, var);
						}
						var.SetAttribute("NAME", propinfo.Name);
						if ((valueType.IsValueType == true)
						     || (valueType.IsClass == true && valueType.ToString() == "System.String"))
						{

							XMLUtils.SavePrimitiveTypeToElement(var, value, valueTypeString);
							objRes.AppendChild(var);
						}
						else
						{
						    if (valueType.IsClass)
						    {
						        if (valueTypeString.IndexOf("Generic.List") >= 0 || valueTypeString.IndexOf("TaldaZo.ListWithEvents") >= 0 || valueTypeString == "System.Collections.ArrayList")
						        {
						            {
						                IList list = value as IList;
						                if (list != null)
						                {
						                    foreach (var child in list)
						                    {
						                        XMLUtils.SaveEachArrayItem(xmlDoc, child, var, true, false);
						                    }
						                    objRes.AppendChild(var);
						                }
						                else
						                {
						                    var enumerable = value as IEnumerable;
						                    if (enumerable != null)
						                    {
						                        var enumerator = enumerable.GetEnumerator();
						                        while (enumerator.MoveNext())
						                        {
						                            XMLUtils.SaveEachArrayItem(xmlDoc, enumerator.Current, var, true, false);
						                        }
						                        objRes.AppendChild(var);
						                    }
						                }
						            }
						            continue;
						        }
						    }
						    if (valueType.IsArray)
						    {			//is an array
						        Array arr = value as Array;
						        if (arr != null)
						        {

						            int numInry = arr.Length;
						            var.SetAttribute("LEN", numInry.ToString());
						            int rnk = arr.Rank;
						            var.SetAttribute("RANK", rnk.ToString());
						            if (rnk > 1)
						            {
						                int rows = arr.GetUpperBound(0) + 1;
						                var.SetAttribute("ROWS", rows.ToString());
						                int cols = arr.GetUpperBound(1) + 1;
						                var.SetAttribute("COLS", cols.ToString());
						            }
						            bool first = true;
						            foreach (var child in arr)
						            {
						                XMLUtils.SaveEachArrayItem(xmlDoc, child, var, false, first);
						                first = false;
						            }
						            objRes.AppendChild(var);
						        }
						    }
						    else if (valueTypeString == "System.Drawing.Image" || propinfo.PropertyType.ToString() == "System.Drawing.Image")
						    {
						        {
						            var valueAsImage = value as Image;
						            if (valueAsImage != null)
						            {
						                MemoryStream stream = new MemoryStream();
						                var.SetAttribute("TYPE", "System.Drawing.Image");
						                valueAsImage.Save(stream, valueAsImage.RawFormat.Equals(ImageFormat.MemoryBmp) ? ImageFormat.Png : valueAsImage.RawFormat);
						                var.InnerText = System.Convert.ToBase64String(stream.ToArray(), System.Base64FormattingOptions.InsertLineBreaks);
						                objRes.AppendChild(var);
						            }
						        }
						    }
						    else if (valueType.IsClass == true && valueTypeString == "System.Object")
						    {	// generic object - get type info for it
						        {
						            var value2 = propinfo.GetValue(ThisObj, null);
						            var propValueType = value2.GetType();
						            if (propValueType.IsPrimitive || propValueType.FullName == "System.String")
						            {
						                valueTypeString = propValueType.FullName;
						                var.SetAttribute("SUBTYPE", valueTypeString);
						                XMLUtils.SavePrimitiveTypeToElement(var, value2, valueTypeString);
						                objRes.AppendChild(var);
						            }
						        }
						    }
						    else if (valueType.IsClass == true)
						    {	//must be an object- look for common base class of type ParamObject
						        //(can't use isSubclassOf with generic params)
						        for (Type basetype = valueType; basetype != null; basetype = basetype.BaseType)
						        {
						            if (CompareIgnoreNS(basetype.ToString(), "ParamObject") == true)
						            {
						                var value3 = Activator.CreateInstance(valueType);	//create the param object!
						                value3 = propinfo.GetValue(ThisObj, null); //get the object
						                XmlElement grandchild = XMLUtils.SaveObject(xmlDoc, value3, "PARAM");
						                grandchild.SetAttribute("NAME", propinfo.Name);
						                if (!propinfo.PropertyType.Name.StartsWith("System."))
						                {
						                    XMLUtils.AddAssyNameAttribute(valueType, grandchild);
						                }
						                objRes.AppendChild(grandchild);
						                break;
						            }
						        }
						    }
						}
					}
				}// if param prop
			}
			return objRes;
		}
		/// <summary>
		/// Saves ThisObj and nests one element per item of inputList under it, all named
		/// XmlNodeName. An item that is itself a non-empty IList recurses, serving both as the
		/// object saved and as the list of its children, which builds a tree. Empty lists and other
		/// items are saved by SaveObject alone. Example: a list holding two objects and a list of
		/// three yields a root with three children, the last of which has three children of its
		/// own.
		/// </summary>
		public static XmlElement SaveCompositeObject(XmlDocument xmlDocument, object ThisObj, IList inputList, string XmlNodeName)
		{
            XmlElement result = XMLUtils.SaveObject(xmlDocument, ThisObj, XmlNodeName); //save the main object
			foreach (var child in inputList)
			{
				IList grandchildAsIList = null;
				if (child != null)
				{
					grandchildAsIList = child as IList;
				}
                XmlElement childresult;
				if (grandchildAsIList != null && grandchildAsIList.Count > 0)
				{
                    childresult = XMLUtils.SaveCompositeObject(xmlDocument, child, grandchildAsIList, XmlNodeName);
				}
				else
				{
                    childresult = XMLUtils.SaveObject(xmlDocument, child, XmlNodeName);
				}
				result.AppendChild(childresult);
			}
			return result;
		}
		/// <summary>
		/// Compares the text after the last dot of each string with ordinal equality; a string
		/// without a dot is compared whole. Example: "TaldaZo.ParamObject" and "ParamObject" match,
		/// as do "A.ParamObject" and "B.ParamObject", while "paramobject" does not match.
		/// </summary>
		public static bool CompareIgnoreNS (string str1, string str2)  //case sensitive by default; assumes str1 has NS prefix
		{
			int lastDotPos;
			string tmp1 = str1;
			lastDotPos = tmp1.LastIndexOf('.');
			// The test needs a dot above index 0, so a leading dot is kept: ".X" is compared as
			// ".X", not as "X".
			if (lastDotPos > 0)
			{
				tmp1 = tmp1.Substring(lastDotPos+1);
			}
			string tmp2 = str2;
			lastDotPos = tmp2.LastIndexOf('.');
			if (lastDotPos > 0)
			{
				tmp2 = tmp2.Substring(lastDotPos+1);
			}
			if (tmp1 == tmp2)
			{
				return true;
			}
			return false;
		}
        #endregion
	}
}
