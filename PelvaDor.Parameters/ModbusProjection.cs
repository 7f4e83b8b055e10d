using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.IO;

namespace PelvaDor.Parameters
{
    /// <summary>
    /// This object is a virtual mapping of the current configuration which represents data as an
    /// XML file extended with index information.
    /// </summary>
    public class ModbusProjection : DependencyObject
    {
        private string _filename;

        /// <summary>
        /// Contents of the current configuration.
        /// </summary>
        public XDocument Map { get; private set;}

        /// <summary>
        /// The current configuration schema
        /// </summary>
        public XmlSchemaSet Schema { get; private set; }

        /// <summary>
        /// Dictionary of mappings
        /// </summary>
        public Dictionary<string, Dictionary<string, int>> ModbusMappings { get; private set; }

        /// <summary>
        /// Dictionary of enumerated types
        /// </summary>
        public Dictionary<string, string[]> EnumeratedTypes { get; private set; }

        /// <summary>
        /// Dictionary of data types
        /// </summary>
        public Dictionary<string, ConfigDataType> DataTypes { get; private set; }

        
        /// <summary>
        /// File name of the configuration.
        /// </summary>
        public string FileName
        {
            get
            {
                return _filename;
            }
            set
            {
                _filename = value;
                string path = "";

                // Set up for local.
                if (DesignerProperties.GetIsInDesignMode(this))
                {
                    // In the designer the working directory is not the application's, so files are
                    // looked up beside the executable instead.
                    path = AppDomain.CurrentDomain.GetAssemblies().Where(assembly => assembly.CodeBase.EndsWith(".exe"))
                                            .Select(assembly => System.IO.Path.GetDirectoryName(assembly.CodeBase.Replace("file:///", ""))).FirstOrDefault() + "/";
                }

                using (FileStream strm= new FileStream(path + _filename, FileMode.Open, FileAccess.Read))
                using (XmlReader reader = XmlReader.Create(strm))
                {
                    Map = XDocument.Load(reader, LoadOptions.None);
                }

                // Load the schema
                {
                    // The schema is loaded by file name only, from the same directory as the
                    // configuration. Any directory part of the Schema attribute is dropped.
                    string schemaFile = Map.Root.Attribute("Schema").Value;
                    Schema = new XmlSchemaSet();
                    ModbusMappings.Clear();
                    {
                        XmlReaderSettings settings = new XmlReaderSettings();
                        settings.DtdProcessing = DtdProcessing.Ignore;
                        // DTDs are ignored so a schema carrying a DOCTYPE still loads instead of
                        // throwing.
                        using (XmlReader reader = XmlReader.Create(path + schemaFile.Substring(schemaFile.LastIndexOf('/') + 1), settings))
                        {
                            Schema.Add(XmlSchema.Read(reader, null));
                        }

                        // Enums must be read before data types, because attribute descriptions
                        // look up EnumeratedTypes. Mappings need DataTypes, so this order is
                        // required.
                        Schema.Compile();
                        ReadEnums();
                        ReadDataTypes();
                        BuildMappings();
                    }
                }

            }
        }



        /// <summary>
        /// Schema type of the root element of the configuration
        /// </summary>
        protected XmlSchemaComplexType RootType
        {
            get
            {
                // The first global element is taken as the root. With several global elements the
                // pick depends on the set's enumeration order.
                return Schema.GlobalElements.Values.Cast<XmlSchemaElement>().First().SchemaType as XmlSchemaComplexType;
            }
        }


        /// <summary>
        /// Loads the given configuration file
        /// </summary>
        /// <param name="MapFile">File name of the configuration</param>
        public ModbusProjection(string MapFile) 
        {
            ModbusMappings = new Dictionary<string, Dictionary<string, int>>();
            Schema = new XmlSchemaSet();
            FileName = MapFile;

        }

        /// <summary>
        /// Use this to build a scratch copy
        /// </summary>
        public ModbusProjection() 
        {
            ModbusMappings = new Dictionary<string, Dictionary<string, int>>();
            Schema = new XmlSchemaSet();


        }

        /// <summary>
        /// Walks a '/'-separated path of element names through nested sequences from the root type.
        /// It returns null when a step is missing or a type has no sequence content.
        /// </summary>
        protected XmlSchemaElement ElementAt(string path)
        {
            XmlSchemaComplexType current = RootType;
            XmlSchemaElement element = null;

            foreach (string localname in path.Split('/'))
            {
                try
                {
                    element = (current.ContentTypeParticle as XmlSchemaSequence).Items.Cast<XmlSchemaElement>().Where((XmlSchemaElement item) => { return item.Name == localname; }).FirstOrDefault();
                    {
                        if (element != null)
                        {
                            current = element.ElementSchemaType as XmlSchemaComplexType;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }

            return element;
        }


        /// <summary>
        /// Return the type of the attribute
        /// </summary>
        /// <param name="path">path to attribute</param>
        /// <param name="attribute">name of attribute</param>
        /// <returns>attribute type</returns>
        public ConfigDataTypeProperty AttributeType(string path, string attribute)
        {
            XmlSchemaElement element = ElementAt(path);
            // Throws when the path is unknown, because ElementAt then returns null and the
            // dictionary lookup fails on a missing key.
            ConfigDataType type = DataTypes[element.ElementSchemaType.Name];

            try
            {
                // Returns null when the type has no property of that name.
                return (from ConfigDataTypeProperty property in type.Properties where property.Name == attribute select property).First();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Return the type of the element
        /// </summary>
        /// <param name="path">path to the element</param>
        /// <returns>datatype of the element</returns>
        public ConfigDataType ElementType(string path)
        {
            XmlSchemaElement element = ElementAt(path);
            // Throws for an unknown path or for a type that was not collected into DataTypes.
            return DataTypes[element.ElementSchemaType.Name];
        }

        /// <summary>
        /// Return the index attribute of the element, or null if not index attribute is defined.
        /// </summary>
        /// <param name="ElementName">Name of the element to return the Index attribute for</param>
        /// <returns>Name of the Index attribute</returns>
        public string IndexAttributeOf(string ElementName)
        {
            XElement element = Map.Root.Element(ElementName);

            if (element != null)
            {
                XAttribute attr = element.Attribute("IndexAttribute");
                if (attr != null)
                {
                    return attr.Value;
                }
            }

            return null;
        }
        
        /// <summary>
        /// Type lookup for an XML Attribute; always returns null.
        /// </summary>
        /// <param name="attribute">XML Attribute to get type for</param>
        /// <returns>null</returns>
        public string GetTypeOf(XAttribute attribute)
        {


            return null;
        }

        /// <summary>
        /// Registers the top level elements of the configuration to Modbus
        /// </summary>
        public void BuildMappings()
        {
            foreach (XElement node in Map.Root.Elements())
            {
                string nodename = node.Name.LocalName;
                // A section name already mapped keeps its first layout. A repeated element of the
                // same name is skipped.
                if (!ModbusMappings.ContainsKey(nodename))
                {
                    Dictionary<string, int> HashedMap = BuildMappingFor(node);
                    if (HashedMap != null)
                    {
                        ModbusMappings[nodename] = HashedMap;
                    }
                }
            }
        }


        /// <summary>
        /// Compute the mapping of the given top-level element
        /// </summary>
        /// <param name="element">Element to compute the mapping for</param>
        /// <returns>Hash of registers</returns>
        private Dictionary<string, int> BuildMappingFor(XElement element)
        {
            // Sections with neither StartingRegister nor a resolvable StartingRegisterReference
            // get no mapping at all.
            int ndx = StartingIndexFor(element, 0);
            if (ndx == -1)
            {
                return null;
            }

            string nodename = element.Name.LocalName;
            XmlSchemaElement schelement = ElementAt(nodename);
            if (schelement != null)
            {
                Dictionary<string,int> regmap = new Dictionary<string,int>();

                XAttribute ArrayCountAttribute = element.Attribute("MaxArrayCount");
                // MaxBlockSize is required. The explicit int conversion throws when the attribute
                // is missing.
                int maxBlockSize = (int)element.Attribute("MaxBlockSize");
                int MaxArrayCount = (ArrayCountAttribute == null) ? 1 : (int)ArrayCountAttribute;

                ConfigDataType type = DataTypes[schelement.SchemaTypeName.Name];
                type.ComputeRegisterSlots(nodename, regmap, ndx, MaxArrayCount, maxBlockSize);

                return regmap;
            }

            return null;
        }

        /// <summary>
        /// Resolves a section's first register. An explicit StartingRegister wins. Otherwise the
        /// section starts right after the referenced section's whole reserved area of MaxBlockSize
        /// × MaxArrayCount. For example, a referenced section at 1000 with block 50 and count 4
        /// places this one at 1200. Chains of references accumulate their offsets, and -1 means
        /// unresolved.
        /// </summary>
        private int StartingIndexFor(XElement section, int offset=0)
        {
            int ndx = -1;
            XAttribute startingReg = section.Attribute("StartingRegister");
            if (startingReg != null)
            {
                ndx = (int)startingReg;
            }
            else
            {
                XAttribute startingRegRef= section.Attribute("StartingRegisterReference");
                if (startingRegRef != null)
                {
                    XElement element= Map.Root.Element(startingRegRef.Value);
                    if (element != null)
                    {

                        XAttribute ArrayCountAttribute = element.Attribute("MaxArrayCount");
                        int maxBlockSize = (int)element.Attribute("MaxBlockSize");
                        int MaxArrayCount = (ArrayCountAttribute == null) ? 1 : (int)ArrayCountAttribute;

                        // Recursion follows reference chains. A cycle of references never
                        // terminates.
                        ndx= StartingIndexFor(element, maxBlockSize * MaxArrayCount);
                    }
                }
            }

            if (ndx > -1)
            {
                return ndx + offset;
            }

            return -1;
        }


        /// <summary>
        /// Prints the current configuration out as C declarations: enums, structs and the main configuration structure.
        /// </summary>
        /// <param name="stream">Stream to write output to</param>
        /// <param name="enumFilename">File to include instead of printing the enums, or null</param>
        public void PrintConfiguration(TextWriter stream, string enumFilename=null)
        {

            if (enumFilename == null)
            {
                // Print out enums
                PrintEnums(stream);
            }
            else
            {
                // With an include file the enums are not printed here and must be defined by that
                // header.
                stream.WriteLine("#include \"{0}\"", enumFilename);
            }

            // Print out structs
            PrintStructs(stream);

            foreach(XmlSchemaElement element in Schema.GlobalElements.Values)
            {
                XmlSchemaComplexType complex= element.SchemaType as XmlSchemaComplexType;
                XmlSchemaSequence seq = complex.ContentTypeParticle as XmlSchemaSequence;

                stream.WriteLine();
                stream.WriteLine("/* --- Main Configuration Structure --- */");
                stream.WriteLine("struct");
                stream.WriteLine("{");

                if (complex.Attributes.Count > 0)
                {
                    PrintAttributes(stream, complex.Attributes, 1);
                }

                if (seq != null)
                {
                    foreach (XmlSchemaElement item in seq.Items.Cast<XmlSchemaElement>())
                    {
                        XmlSchemaComplexType ct= item.ElementSchemaType as XmlSchemaComplexType;

                        ConfigDataType cdt= DataTypes[ct.Name];
                        if (cdt != null)
                        {
                            if (cdt.IsListType)
                            {
                                // List members print as an array of the item property's type name,
                                // sized by maxOccurs.
                                stream.WriteLine(" {0} {1}[{2}];", cdt.Properties.First().Type, item.Name, cdt.Properties.First().ArraySize);
                            }
                            else
                            {
                                stream.WriteLine(" {0} {1};", cdt.Name, item.Name);
                            }
                        }
                    }
                }

                stream.WriteLine("{0};", "} "+element.Name);
            }
        }

        private void PrintAttributes(TextWriter stream, XmlSchemaObjectCollection attributes, int depth)
        {
            foreach (XmlSchemaObject obj in attributes)
            {
                if (obj is XmlSchemaAttributeGroupRef)
                {
                    XmlSchemaAttributeGroupRef groupRef = obj as XmlSchemaAttributeGroupRef;
                    // Attribute groups are looked up only in the first schema of the set.
                    XmlSchemaAttributeGroup group = Schema.Schemas().Cast<XmlSchema>().First().AttributeGroups[groupRef.RefName] as XmlSchemaAttributeGroup;

                    if (group != null && group.Attributes.Count > 0)
                    {
                        PrintAttributes(stream, group.Attributes, depth);
                    }
                }
                else if (obj is XmlSchemaAttribute)
                {
                    XmlSchemaAttribute attribute = obj as XmlSchemaAttribute;
                    // Named simple types print under their schema name. Anonymous built-ins are
                    // converted to C names.
                    string type = (attribute.AttributeSchemaType.Name != null) ? attribute.AttributeSchemaType.Name : AsCType(attribute.AttributeSchemaType.TypeCode.ToString());
                    // Integer-typed and Index attributes are left out of the root struct.
                    if ((type != "Integer") && (attribute.Name != "Index"))
                    {
                        for (int i = 0; i < depth; i++)
                        {
                            stream.Write(" ");
                        }
                        stream.WriteLine("{0} {1};", type, attribute.Name);
                    }
                }
            }

        }

        /// <summary>
        /// Maps schema type codes to C types. Unknown codes such as Integer or Int32 pass through
        /// unchanged.
        /// </summary>
        private static string AsCType(string XMLType)
        {
            string type = XMLType;
            switch (XMLType)
            {
                case "Double":
                    type = "float";
                    break;
                case "Boolean":
                    type = "bool";
                    break;
                case "String":
                    type = "char *";
                    break;
            }
            return type;
        }



        protected void ReadDataTypes()
        {
            DataTypes = new Dictionary<string, ConfigDataType>();
            foreach (XmlQualifiedName qualifiedName in Schema.GlobalTypes.Names.Cast<XmlQualifiedName>())
            {
                // Only types whose namespace contains "tempuri" are collected. Names ending in
                // "Type" become structs and names ending in "List" become arrays.
                if (qualifiedName.Namespace.Contains("tempuri"))
                {
                    if (qualifiedName.Name.EndsWith("Type"))
                    {
                        ConfigDataType type = new ConfigDataType(this, qualifiedName.Name);

                        XmlSchemaComplexType structType = Schema.GlobalTypes[qualifiedName] as XmlSchemaComplexType;
                        if (structType != null)
                        {
                            if (structType.Attributes.Count > 0)
                            {
                                FillTypeWithAttributes(type, structType.Attributes);
                            }

                            FillTypeWithStructures(type, structType);

                            // Types without any attributes or child elements are not registered,
                            // so later lookups of them throw.
                            if (type.Properties.Count > 0)
                            {
                                DataTypes[qualifiedName.Name] = type;
                            }
                        }
                    }
                    else if (qualifiedName.Name.EndsWith("List"))
                    {
                        XmlSchemaComplexType structType = Schema.GlobalTypes[qualifiedName] as XmlSchemaComplexType;
                        {
                            XmlSchemaSequence seq = structType.ContentTypeParticle as XmlSchemaSequence;
                            {
                                if (seq != null)
                                {
                                    foreach (XmlSchemaElement item in seq.Items.Cast<XmlSchemaElement>())
                                    {
                                        bool ListType = true;
                                        // Each item replaces the previous entry, so a list with
                                        // several item kinds keeps only the last. The array size
                                        // is the item's maxOccurs; an unbounded maxOccurs becomes
                                        // int.MaxValue, which the section's MaxArrayCount bounds.
                                        ConfigDataType type = new ConfigDataType(this, qualifiedName.Name, ListType);
                                        ConfigDataTypeProperty prop = new ConfigDataTypeProperty(type, item.Name + "s", item.SchemaTypeName.Name, (int)Math.Min(item.MaxOccurs, int.MaxValue), false);
                                        type.Properties.Add(prop);
                                        DataTypes[qualifiedName.Name] = type;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void FillTypeWithStructures(ConfigDataType type, XmlSchemaComplexType structType)
        {
            XmlSchemaSequence seq = structType.ContentTypeParticle as XmlSchemaSequence;
            if (seq != null)
            {
                foreach (XmlSchemaElement item in seq.Items.Cast<XmlSchemaElement>())
                {
                    // Repeated children become arrays whose name gets an "s" suffix. A single
                    // child keeps its own name with size 0.
                    int arraysize = (item.MaxOccurs > 1) ? (int)Math.Min(item.MaxOccurs, int.MaxValue) : 0;
                    string attrname = (arraysize > 0) ? item.Name + "s" : item.Name;
                    ConfigDataTypeProperty prop= new ConfigDataTypeProperty(type, attrname, item.SchemaTypeName.Name, arraysize, false);
                    type.Properties.Add(prop);
                }
            }
        }

        private void FillTypeWithAttributes(ConfigDataType type, XmlSchemaObjectCollection attributes)
        {
            foreach (XmlSchemaObject obj in attributes)
            {
                if (obj is XmlSchemaAttributeGroupRef)
                {
                    XmlSchemaAttributeGroupRef groupRef = obj as XmlSchemaAttributeGroupRef;
                    XmlSchemaAttributeGroup group = Schema.Schemas().Cast<XmlSchema>().First().AttributeGroups[groupRef.RefName] as XmlSchemaAttributeGroup;

                    if (group != null && group.Attributes.Count > 0)
                    {
                        FillTypeWithAttributes(type, group.Attributes);
                    }
                }
                else if (obj is XmlSchemaAttribute)
                {
                    XmlSchemaAttribute attribute = obj as XmlSchemaAttribute;
                    // An anonymous attribute type is treated as built-in and named by its type
                    // code, such as Double or Boolean.
                    bool isBuiltIn = (attribute.AttributeSchemaType.Name == null);
                    string attrType = (isBuiltIn) ? attribute.AttributeSchemaType.TypeCode.ToString() : attribute.AttributeSchemaType.Name;
                    ConfigDataTypeProperty property = new ConfigDataTypeProperty(type, attribute.Name, attrType, 0, isBuiltIn);
                    type.Properties.Add(property);

                    // An attribute without annotation or documentation gets no Documentation but
                    // still gets its type descriptions. Other errors are swallowed; the property is
                    // already added, only without its descriptions.
                    try
                    {
                        XmlSchemaDocumentation doc = attribute.Annotation?.Items.OfType<XmlSchemaDocumentation>().FirstOrDefault();

                        // Get lead in text
                        property.Documentation = doc?.Markup?.FirstOrDefault()?.InnerText;

                        if (doc?.Source != null)
                        {
                            property.TypeDescription = doc.Source;
                            property.VisibleTypeName = doc.Source;
                        }
                        else
                        {
                            property.TypeDescription = attrType;
                            property.VisibleTypeName = attrType;
                        }

                        // Enum values are listed with their register numbers, one per line, such
                        // as "(0) Off" and "(1) On".
                        if (attrType.EndsWith("Enum"))
                        {
                            String e_list = "";
                            string[] enums = EnumeratedTypes[attrType];
                            for (int i = 0; i < enums.Count(); i++)
                            {
                                if (e_list == "")
                                {
                                    e_list += "(" + i + ") " + enums[i];
                                }
                                else
                                {
                                    e_list += "\r\n(" + i + ") " + enums[i];
                                }
                            }
                            property.TypeDescription = e_list;
                        }
                        else if (attrType.ToLower().Contains("boolean"))
                        {
                            property.TypeDescription = "(0) False\r\n(1) True";
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }


        protected void ReadEnums()
        {
            EnumeratedTypes = new Dictionary<string, string[]>();
            foreach (XmlQualifiedName qualifiedName in Schema.GlobalTypes.Names.Cast<XmlQualifiedName>())
            {
                if (qualifiedName.Name.EndsWith("Enum"))
                {
                    XmlSchemaSimpleType etype = Schema.GlobalTypes[qualifiedName] as XmlSchemaSimpleType;
                    if (etype != null && etype.Content is XmlSchemaSimpleTypeRestriction)
                    {
                        XmlSchemaSimpleTypeRestriction stype = etype.Content as XmlSchemaSimpleTypeRestriction;
                        // Only string restrictions are read. A facet that is not an enumeration
                        // makes the cast throw, and that whole enum is skipped.
                        if (stype.BaseTypeName.Name == "string")
                        {
                            try
                            {
                                string[] arr = new string[stype.Facets.Count];
                                int i = 0;
                                foreach (XmlSchemaEnumerationFacet facet in stype.Facets.Cast<XmlSchemaEnumerationFacet>())
                                {
                                    arr[i++] = facet.Value;
                                }
                                EnumeratedTypes[etype.Name] = arr;
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Writes out C language style enums to the given stream
        /// </summary>
        /// <param name="stream">the stream to write to</param>
        public void PrintEnums(TextWriter stream)
        {

            foreach (string key in EnumeratedTypes.Keys)
            {
                string[] values = EnumeratedTypes[key];
                int i = 0;
                foreach (string value in values)
                {
                    if (i == 0)
                    {
                        stream.WriteLine();
                        stream.WriteLine("/* {0} */", key);
                        stream.WriteLine("typedef enum");
                        stream.WriteLine("{");
                    }
                    // Values are numbered from 0 in schema order. This numbering must match
                    // GetRegisterValue, which uses the array index.
                    stream.WriteLine("    {0} = {1},", AsCToken(value), i++);
                }
                stream.WriteLine("{0};", "} " + key);
            }
        }

        /// <summary>
        /// Writes out the C structures used by the mapping
        /// </summary>
        /// <param name="stream"></param>
        public void PrintStructs(TextWriter stream)
        {
            foreach (ConfigDataType type in DataTypes.Values)
            {
                if (!type.IsListType)
                {
                    stream.WriteLine();
                    stream.WriteLine("/* {0} */", type.Name);
                    stream.WriteLine("typedef struct");
                    stream.WriteLine("{");

                    foreach (ConfigDataTypeProperty prop in type.Properties)
                    {
                        if (prop.Name != "Index")
                        {
                            if (prop.ArraySize > 0)
                            {
                                stream.WriteLine("  {0} {1}[{2}];", AsCType(prop.Type), prop.Name, prop.ArraySize);
                            }
                            else
                            {
                                stream.WriteLine("  {0} {1};", AsCType(prop.Type), prop.Name);
                            }
                        }
                    }
                    stream.WriteLine("{0};", "} " + type.Name);
                }
            }
        }

        /// <summary>
        /// Each character that is not a letter or digit becomes '_', so "Low-Temp" gives
        /// "Low_Temp". The length never changes.
        /// </summary>
        private static string AsCToken(string text)
        {
            StringBuilder builder = new StringBuilder(text);
            for (int i = 0; i < text.Length; i++)
            {
                if (!char.IsLetterOrDigit(text[i]))
                {
                    builder[i] = '_';
                }
            }
            return builder.ToString();
        }





        /// <summary>
        /// Prints out the mappings as a CSV file
        /// </summary>
        /// <param name="stream">Stream to write to</param>
        public void PrintMappings(TextWriter stream)
        {
            // Keys and register numbers are written unquoted.
            stream.WriteLine("\"Name\",\"Register\"");
            foreach (Dictionary<string, int> hash in ModbusMappings.Values)
            {
                foreach (KeyValuePair<string, int> pair in hash)
                {
                    stream.WriteLine("{0},{1}", pair.Key, pair.Value);
                }
            }
        }

        /// <summary>
        /// Prints out ModbusMappings as a series of #define's 
        /// </summary>
        /// <param name="stream">Stream to write to</param>
        public void PrintDefines(TextWriter stream)
        {
            foreach (Dictionary<string, int> hash in ModbusMappings.Values)
            {
                foreach (KeyValuePair<string, int> pair in hash)
                {
                    stream.WriteLine("#define {0} {1}", pair.Key, pair.Value);
                }
            }
        }

        /// <summary>
        /// Descriptor class for a C style structure based on configuration schema
        /// </summary>
        public class ConfigDataType
        {
            internal ModbusProjection Owner { get; private set; }
            
            /// <summary>
            /// Name of the type
            /// </summary>
            public string Name { get; internal set; }

            /// <summary>
            /// List of defined properties for this type
            /// </summary>
            public List<ConfigDataTypeProperty> Properties { get; internal set; }


            /// <summary>
            /// Is this a list of base types (eg StructureList)?
            /// </summary>
            public bool IsListType { get; protected set; }


            /// <summary>
            /// Returns the base core for lists
            /// </summary>
            /// <returns>if its a list, it returns the datatype of the list contents, otherwise it returns this</returns>
            public ConfigDataType ListBaseType
            {
                get
                {
                    if (!IsListType)
                    {
                        return this;
                    }
                    else
                    {
                        ConfigDataTypeProperty prop = Properties.First();
                        if (prop.IsBuiltInType)
                        {
                            return null;
                        }
                        else
                        {
                            return Owner.DataTypes[prop.Type];
                        }
                    }

                }
            }

            /// <summary>
            /// Recursively compute the register offsets for this datatype
            /// </summary>
            /// <param name="prefix">Current underscore separated register identifier prefix</param>
            /// <param name="mappings">Dictionary mapping</param>
            /// <param name="startingIndex">The starting register to use</param>
            /// <param name="maxArrayCount">The max array count to the lowest subobject</param>
            /// <param name="maxBlockSize">The number of registers reserved for each nested structure</param>
            public void ComputeRegisterSlots(string prefix, Dictionary<string, int> mappings, int startingIndex, int maxArrayCount, int maxBlockSize)
            {
                // Properties are laid out in declaration order, so reordering the schema sequence
                // moves every later register.
                int nextIndex = startingIndex;
                foreach (ConfigDataTypeProperty prop in Properties)
                {
                    nextIndex = prop.ComputeRegisterSlots(prefix, mappings, nextIndex, maxArrayCount, maxBlockSize);
                }
            }


            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="owner">Projection containing this type</param>
            /// <param name="name">Name of the type</param>
            /// <param name="listtype">Optional parameter whether its a list or not</param>
            public ConfigDataType(ModbusProjection owner, string name, bool listtype= false)
            {
                Owner = owner;
                Name = name;
                Properties = new List<ConfigDataTypeProperty>();
                IsListType = listtype;
            }

            internal ConfigDataType typeFor(string Type)
            {
                return Owner.DataTypes[Type];
            }
        }

        public class ConfigDataTypeProperty
        {
            /// <summary>
            /// SHARED POWERS TABLE
            /// </summary>
            readonly static int[] _powers = { 1, 10, 100, 1000, 10000, 100000,
                                               1000000, 10000000, 100000000 };


            protected ConfigDataType Owner { get; private set;}

            /// <summary>
            /// Name of the property
            /// </summary>
            public string Name { get; private set; }

            /// <summary>
            /// Type of the parameter
            /// </summary>
            public string Type { get; private set; }

            /// <summary>
            /// IS this a built in type or a reference?
            /// </summary>
            public bool IsBuiltInType { get; private set; }

            /// <summary>
            /// Represents how many elements the array contains. Unique to each instantiation, not global to the type.
            /// </summary>
            public int ArraySize { get; private set; }

            /// <summary>
            /// Returns the fixed decimal position
            /// </summary>
            public int DecimalPosition { get; internal set; }


            /// <summary>
            /// Returns the number of slots required to pass this value to the modbus interface.  Currently 2 - this is basically hardwired.
            /// </summary>
            public int SlotsRequired
            {
                get
                {
                    // Every mapped value reserves two registers, so consecutive fields advance by
                    // 2.
                    return 2;
                }
            }

            public string Documentation { get; internal set; }

            /// <summary>
            /// What are the possible values for this property?
            /// </summary>
            /// <example>"(0) False\r\n(1) True" for booleans and the numbered list of values for enumerated types.</example> 
            public string TypeDescription { get; internal set; }

            /// <summary>
            /// What is the visible type for this property
            /// </summary>
            /// <example>Boolean for boolean and Enumerated for enums. </example>
            public string VisibleTypeName { get; internal set; }
            

            /// <summary>
            /// Get the modbus register integer for this attribute value
            /// </summary>
            /// <param name="attr">Attribute to extract register value from</param>
            /// <returns>Integer value of the register</returns>
            public int GetRegisterValue(XAttribute attr)
            {
                // The integer conversion logs and returns 0 on bad input instead of throwing.
                if (Type.ToLower() == "integer")
                {
                    try
                    { 
                        return (int)attr; 
                    }
                    catch(Exception)
                    {
                        Console.WriteLine("Exception converting Int32");
                        return 0;
                    }
                }
                else if (Type.ToLower() == "double")
                {
                    // Doubles are sent as fixed point, scaled by 10 to the power DecimalPosition
                    // and truncated toward zero. With position 3, 1.2345 becomes 1234. Positions
                    // above 8 are outside the powers table.
                    decimal value = (decimal)attr;
                    if (DecimalPosition == 0)
                    {
                        return (int)value;
                    }
                    return (int)(value * _powers[DecimalPosition]);
                }
                else if (Type.ToLower() == "boolean")
                {
                    bool value = (bool)attr;
                    return (value == false) ? 0 : 1;
                }
                else if (Type.ToLower() == "date")
                {
                    try
                    {
                        DateTime date = (DateTime)attr;
                        // Year goes in the high 16 bits, month in bits 8 to 15 and day in the low
                        // byte. GetAttributeValue unpacks the same layout.
                        int reg = (date.Year << 16) | (date.Month << 8) | (date.Day);
                        return reg;
                    }
                    catch (Exception)
                    {
                        // Unparseable dates return this fixed packed value instead of throwing.
                        return 0x07B20101;
                    }
                }
                else
                {
                    // Any other type is treated as an enum. Unknown text yields -1 from IndexOf.
                    String[] arr = Owner.Owner.EnumeratedTypes[Type];
                    return Array.IndexOf<String>(arr, attr.Value);
                }
            }


            /// <summary>
            /// Return the XML string from the value passed in
            /// </summary>
            /// <param name="value">Value</param>
            /// <returns></returns>
            public string GetAttributeValue(int value)
            {
                if (Type.ToLower() == "integer")
                {
                    return value.ToString();
                }
                else if (Type.ToLower() == "double")
                {
                    decimal reverted = (decimal)value;
                    if (DecimalPosition == 0)
                    {
                        return reverted.ToString();
                    }
                    else
                    {
                        // This reverses the scaling, so with position 3 the value 1234 gives
                        // 1.234.
                        return ((decimal)value / _powers[DecimalPosition]).ToString();
                    }
                }
                else if (Type.ToLower() == "boolean")
                {
                    return (value == 0) ? "false" : "true";
                }
                else if (Type.ToLower() == "date")
                {
                    int year = (value >> 16) & 0xFFFF;
                    int month = (value >> 8) & 0xFF;
                    int day = (value) & 0xFF;
                    string date = year.ToString("0000") + "-" + month.ToString("00") + "-" + day.ToString("00");
                    return date;
                }
                else
                {
                    string[] arr = Owner.Owner.EnumeratedTypes[Type];

                    string val;
                    try
                    {
                        val= arr[value];
                    }
                    catch (IndexOutOfRangeException)
                    {
                        // Rethrown with the valid range, 0 to the value count minus one, in the
                        // message.
                        throw new IndexOutOfRangeException("Valid register values are 0-" + (arr.Count() - 1));
                    }
                    return val;                   
                }
            }


            /// <summary>
            /// Compute the register offsets
            /// </summary>
            /// <param name="prefix">Current underscore separated register identifier prefix</param>
            /// <param name="mappings">Dictionary mapping</param>
            /// <param name="startingIndex">The starting register to use</param>
            /// <param name="maxArrayCount">The max array count allowed</param>
            /// <param name="maxBlockSize">The number of registers reserved for each nested structure</param>
            /// <returns>The next free register</returns>
            public int ComputeRegisterSlots(string prefix, Dictionary<string, int> mappings, int startingIndex, int maxArrayCount, int maxBlockSize)
            {
                // Arrays longer than the section's MaxArrayCount would overrun the block reserved
                // per element, so they are rejected before any register is assigned. An unbounded
                // array (int.MaxValue) takes MaxArrayCount elements.
                if (ArraySize > maxArrayCount && ArraySize != int.MaxValue)
                {
                    throw new ApplicationException("DataType " + Owner.Name + "." + Name + " array size is " + ArraySize + ", exceeds maximum of " + maxArrayCount);
                }

                // NEVER map properties named "Index" - this causes crashes.
                if ((Name == "Index")&&(Type=="Integer"))
                {
                    return startingIndex;
                }

                int nextindex = startingIndex;

                if (ArraySize > 0)
                {
                    // Array elements are numbered from 1. In a list type the key is the prefix
                    // plus the number, for example "Alarms2". Otherwise the property name follows,
                    // as in "Cfg_Zone3" followed by "_Names"-style suffixes ("prefix3_Name").
                    for (int i = 1; i <= Math.Min(ArraySize, maxArrayCount); i++)
                    {
                        string nested = (Owner.IsListType) ? prefix + i : prefix + i + "_" + Name;
                        // Built-in and enum values take SlotsRequired registers each. Nested
                        // structures take a fixed maxBlockSize whatever they use, so later fields
                        // stay at stable addresses. For example, starting at 100 with two
                        // built-ins and one nested type and maxBlockSize 50 gives 100, 102 and
                        // 104..153, and returns 154.
                        if (IsBuiltInType || Type.EndsWith("Enum"))
                        {
                            mappings[nested] = nextindex;
                            nextindex += SlotsRequired;
                        }
                        else
                        {
                            // typeFor indexes the DataTypes dictionary, which throws on an unknown
                            // type name rather than returning null.
                            ConfigDataType nestedType = Owner.typeFor(Type);
                            if (nestedType != null)
                            {
                                nestedType.ComputeRegisterSlots(nested, mappings, nextindex, maxArrayCount, maxBlockSize);
                                nextindex += maxBlockSize;
                            }
                        }
                    }
                }
                else
                {
                    if (IsBuiltInType || Type.EndsWith("Enum"))
                    {
                        mappings[prefix + "_" + Name] = nextindex;
                        nextindex += SlotsRequired;
                    }
                    else
                    {
                        ConfigDataType nestedType = Owner.typeFor(Type);
                        if (nestedType != null)
                        {
                            nestedType.ComputeRegisterSlots(prefix + "_" + Name, mappings, nextindex, maxArrayCount, maxBlockSize);
                            nextindex += maxBlockSize;
                        }

                    }
                }
                // The caller chains this value as the start for the next property.
                return nextindex;
            }


            /// <summary>
            /// Construct a property based on name and an (Internal type) - used in building the DataTypes dictionary
            /// </summary>
            /// <param name="owner">Owner of this property</param>
            /// <param name="name">Name of the property</param>
            /// <param name="type">Type of the default property</param>
            /// <param name="arraysize">How many elements to dimension this property for</param>
            /// <param name="builtin">Is this a built in type?</param>

            public ConfigDataTypeProperty(ConfigDataType owner, string name, string type, int arraysize, bool builtin)
            {
                Owner = owner;

                Name = name;
                Type = type;
                ArraySize = arraysize;
                // Only doubles get a fixed-point position, always 3 decimals.
                DecimalPosition = (type.ToLower() == "double") ? 3 : 0;
                IsBuiltInType = builtin;
            }


        }

    }
}
