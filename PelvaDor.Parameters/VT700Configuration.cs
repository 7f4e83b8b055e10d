/*
 * Keeps a device configuration as an XDocument, tags its attributes with Modbus register locations
 * held as annotations, and moves values between that document and a device over a
 * ModbusConnection. A document comes in through FileName (or LoadFromFile) or LoadDataFromSlave,
 * and each of these rebuilds the calibration, validation and temperature-calibration collections.
 * While TrackChanges is on, the Changing and Changed handlers record edits into Changes,
 * OriginalValues and ElementChanges, keyed by mapping path, and SendChangesToSlave or UndoChanges
 * consume those lists. Nested wrapper classes expose XML elements as bindable properties and
 * convert temperature and viscosity units on the way in and out. The calibration, validation and
 * sweep helpers poll registers on a background task, running each read on the GUI dispatcher,
 * until they are ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using SolroVik;
using System.IO;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Windows.Annotations;
using System.Threading;
using System.Xml.XPath;
using System.Xml.Schema;

namespace PelvaDor.Parameters
{
	/// <summary>
	/// Derives from DependencyObject so its state can be bound in the UI; the Connection property's
	/// change callback is what ties the change lists to the connection's open state.
	/// </summary>
	public class VT700Configuration : DependencyObject
	{
		/// <summary>
		/// The working document; every wrapper class reads and writes this instance's elements
		/// directly, so their edits raise the document's change events.
		/// </summary>
		public static readonly DependencyProperty ConfigurationProperty =
			DependencyProperty.Register("Configuration", typeof(XDocument), typeof(VT700Configuration),
			new UIPropertyMetadata(null));
		/// <summary>
		/// ConnectionChanged runs whenever a new connection object is assigned, and subscribes to
		/// that connection's IsOpen changes.
		/// </summary>
		public static readonly DependencyProperty ConnectionProperty =
			DependencyProperty.Register("Connection", typeof(ModbusConnection), typeof(VT700Configuration),
			new UIPropertyMetadata(null, ConnectionChanged));
		public static readonly DependencyProperty ProjectionProperty =
			DependencyProperty.Register("Projection", typeof(ModbusProjection), typeof(VT700Configuration),
			new UIPropertyMetadata(null));
		/// <summary>
		/// These four collection properties are replaced wholesale by the Update methods; until one
		/// runs, the getter returns the default instance from the metadata.
		/// </summary>
		public static readonly DependencyProperty CalibrationsProperty =
			DependencyProperty.Register("Calibrations", typeof(ObservableCollection<Calibration>), typeof(VT700Configuration),
			new UIPropertyMetadata(new ObservableCollection<Calibration>()));
		public static readonly DependencyProperty ValidationsProperty =
			DependencyProperty.Register("Validations", typeof(ObservableCollection<Validation>), typeof(VT700Configuration),
			new UIPropertyMetadata(new ObservableCollection<Validation>()));
		public static readonly DependencyProperty TemperatureCalibrationsProperty =
			DependencyProperty.Register("TemperatureCalibrations", typeof(ObservableCollection<TemperatureCalibration>), typeof(VT700Configuration),
			new UIPropertyMetadata(new ObservableCollection<TemperatureCalibration>()));
		public static readonly DependencyProperty DomeTemperatureCalibrationsProperty =
			DependencyProperty.Register("DomeTemperatureCalibrations", typeof(ObservableCollection<DomeTemperatureCalibration>), typeof(VT700Configuration),
			new UIPropertyMetadata(new ObservableCollection<DomeTemperatureCalibration>()));
		/// <summary>
		/// Cleared by SendDefaultsToSlave and LoadDataFromSlave once the device has been written or
		/// read.
		/// </summary>
		public static readonly DependencyProperty IsConfigurationBlankProperty =
			DependencyProperty.Register("IsConfigurationBlank", typeof(bool), typeof(VT700Configuration), new UIPropertyMetadata(false));
		/// <summary>
		/// Set true after a full send or load, and set false again by ConnectionOpenEvent whenever
		/// the current connection's IsOpen changes.
		/// </summary>
		public static readonly DependencyProperty IsConfigurationLoadedProperty =
			DependencyProperty.Register("IsConfigurationLoaded", typeof(bool), typeof(VT700Configuration), new UIPropertyMetadata(false));
		public static readonly DependencyProperty IsOperationInProgressProperty =
			DependencyProperty.Register("IsOperationInProgress", typeof(bool), typeof(VT700Configuration), new UIPropertyMetadata(false));
		/// <summary>
		/// Defaults to true; when false, both document change handlers return at once, so
		/// programmatic writes are neither recorded nor make the document dirty.
		/// </summary>
		public static readonly DependencyProperty TrackChangesProperty =
			DependencyProperty.Register("TrackChanges", typeof(bool), typeof(VT700Configuration), new UIPropertyMetadata(true));
		/// <summary>
		/// Set by Configuration_Changed on tracked edits, and cleared after a load, a send or an
		/// undo.
		/// </summary>
		public static readonly DependencyProperty IsDirtyProperty =
			DependencyProperty.Register("IsDirty", typeof(bool), typeof(VT700Configuration), new UIPropertyMetadata(false));
		
		/// <summary>
		/// Where an XML node lives in the Modbus map: RegisterIndex is the register number,
		/// MappingPath is the key used in the mapping dictionary, and XmlPath is the element path
		/// below the root.
		/// </summary>
		public class ProjectionData
		{
			public string XmlPath { get; set; }
			public string MappingPath { get; set; }
			public int RegisterIndex { get; set; }
			
			internal ProjectionData() {}
			/// <summary>
			/// Copy constructor shared by the subclasses, so ProjectedAttribute can take its own
			/// copy of an attribute's projection.
			/// </summary>
			protected ProjectionData(ProjectionData other)
			{
				RegisterIndex = other.RegisterIndex;
				MappingPath = other.MappingPath;
				XmlPath = other.XmlPath;
			}
		}
		
		/// <summary>
		/// Attached to top-level and leaf elements; its ProjectionType is what SendDefaultsToSlave
		/// checks to decide whether an element is a list whose children are each written.
		/// </summary>
		public class ElementProjectionData : ProjectionData
		{
			public ModbusProjection.ConfigDataType ProjectionType { get; set; }
			internal ElementProjectionData() {}
			internal ElementProjectionData(ElementProjectionData other) : base(other)
			{
				ProjectionType = other.ProjectionType;
			}
		}
		
		/// <summary>
		/// Attached to each attribute that has an entry in the mapping; its ProjectionType converts
		/// between the attribute's text and the integer held in the register.
		/// </summary>
		public class AttributeProjectionData : ProjectionData
		{
			public ModbusProjection.ConfigDataTypeProperty ProjectionType { get; set; }
			
			internal AttributeProjectionData() {}
			protected AttributeProjectionData(AttributeProjectionData other) : base(other)
			{
				ProjectionType = other.ProjectionType;
			}
		}
		
		/// <summary>
		/// Pairs a live attribute with a copy of its projection data; CompleteAttributeList builds
		/// one for each mapped attribute.
		/// </summary>
		public class ProjectedAttribute : AttributeProjectionData
		{
			public XAttribute Attribute { get; protected set; }
			
			/// <summary>
			/// Reading encodes the attribute's current text as a register integer; writing decodes
			/// an integer back into text and stores it on the attribute, which raises the
			/// document's change events like any other edit.
			/// </summary>
			public int NumericValue
			{
				get { return this.ProjectionType.GetRegisterValue(this.Attribute); }
				set { this.Attribute.SetValue(this.ProjectionType.GetAttributeValue(value)); }
			}
			
			public ProjectedAttribute(XAttribute attr, AttributeProjectionData projection) : base(projection)
			{
				Attribute = attr;
			}
		}
		
		/// <summary>
		/// Wraps an AnalogInput or AnalogOutput element; Min and Max are stored in the XML in
		/// Celsius or cPxg/cm3 and converted to and from the units configured for the port's
		/// measurement.
		/// </summary>
		public class AnalogPort : INotifyPropertyChanged, IMinMaxMeasurement
		{
            /// <summary>
            /// Density cached by DensityForConversion; it lives only as long as this wrapper, and
            /// AnalogInputs and AnalogOutputs create new wrappers on each enumeration.
            /// </summary>
            private decimal? _densityConversion = null;
			public event PropertyChangedEventHandler PropertyChanged;
			private readonly XElement element;
			private readonly VT700Configuration config;
            /// <summary>
            /// Uses the manual density when that option is enabled; otherwise reads one register at
            /// the Status/Density index and divides by 10000, so a raw 8500 gives 0.85. A failed
            /// read returns 0.1 without caching it, so the next access reads the register again.
            /// </summary>
            private decimal DensityForConversion
            {
                get
                {
                    if (!_densityConversion.HasValue)
                    {
                        ManualDensityOptions md = config.DensityOptions;
                        if (md.Enabled)
                        {
                            _densityConversion = md.Density;
                        }
                        else
                        {
                            int[] regvalue = new int[1];
                            XAttribute dens = config.Configuration.Root.Element(config.vtns + "Status").Attribute("Density");
                            // Needs the Status/Density attribute to carry a projection annotation
                            // from AddProjectionAnnotationsTo; without one this throws.
                            int index = dens.Annotations<AttributeProjectionData>().FirstOrDefault().RegisterIndex;
                            regvalue[0] = 0;
                            if (config.Connection.ReadRegisters(index, ref regvalue))
                            {
                                _densityConversion = (decimal)regvalue[0] / 10000;
                            }
                            else
                            {
                                return new decimal(.1);
                            }
                        }
                    }

                    return _densityConversion.Value;
                }
            }
			
			/// <summary>
			/// The element stays owned by the configuration document; the wrapper only holds a
			/// reference to it.
			/// </summary>
			internal AnalogPort(VT700Configuration c, XElement e)
			{
				this.element = e;
				this.config = c;
			}
			
			public string Index { get { return element.Attribute("Index").Value; } }
			public string Measurement
			{
				// An AnalogInput element always reports Density, whatever its attributes say,
				// while the setter still writes the Measurement attribute; other elements read
				// that attribute, which must exist.
				get { return element.Name.LocalName == "AnalogInput" ? "Density" : element.Attribute("Measurement").Value; }
				set
                {	element.Attribute("Measurement").Value = value;
					if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("Measurement"));
                }
			}
			public string ElectricalInterface
			{
				get { return element.Attribute("ElectricalInterface").Value; }
				set
                {	element.Attribute("ElectricalInterface").Value = value;
					if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("ElectricalInterface"));
                }
			}
			/// <summary>
			/// A missing Min attribute reads as null. Otherwise Fahrenheit units convert the stored
			/// Celsius value, and a Viscosity measurement divides the stored cPxg/cm3 value by the
			/// density: stored 10 in cP with density 0.8 reads as 12.5.
			/// </summary>
			public decimal? Min
			{
				get
				{
					string u = config.UnitsFor(Measurement);
					decimal? mine = (decimal?)element.Attribute("Min");
					if (u == "F" && mine != null)
                        return VT700Configuration.ToFahrenheit(mine.Value);
                    else if (this.Measurement == "Viscosity" && mine != null)
                        return VT700Configuration.FromcPxg(mine.Value, u, DensityForConversion);
					
					return mine;
				}
				set
				{
					// Null removes the attribute and raises no PropertyChanged; any other value is
					// converted back before it is stored.
					if (value == null)
					{
						XAttribute a = element.Attribute("Min");
						if (a != null) a.Remove();
					}
					else
					{
						string u = config.UnitsFor(Measurement);
                        // The check on units comes first, so a value in Fahrenheit is stored in
                        // Celsius: 50 is stored as 10.000. Viscosity goes through TocPxg, and all
                        // other measurements are stored as given.
                        if (u == "F")
							element.SetAttributeValue("Min", VT700Configuration.ToCentigrade(value.Value));
                        else if (this.Measurement == "Viscosity")
                            element.SetAttributeValue("Min", VT700Configuration.TocPxg(value.Value, u, DensityForConversion));
						else element.SetAttributeValue("Min", value);
						
						if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("Min"));
					}
				}
			}
			/// <summary>
			/// Same rules as Min, applied to the Max attribute.
			/// </summary>
			public decimal? Max
			{
				get
				{
					string u = config.UnitsFor(Measurement);
					decimal? maxe = (decimal?)element.Attribute("Max");
					if (u == "F" && maxe != null)
                        return VT700Configuration.ToFahrenheit(maxe.Value);
                    else if (this.Measurement == "Viscosity" && maxe != null)
                        return VT700Configuration.FromcPxg(maxe.Value, u, DensityForConversion);
					
					return maxe;
				}
				set
				{
					if (value == null)
					{
						XAttribute a = element.Attribute("Max");
						if (a != null) a.Remove();
					}
					else
					{
						string u = config.UnitsFor(Measurement);
						if (u == "F")
							element.SetAttributeValue("Max", VT700Configuration.ToCentigrade(value.Value));
                        else if (this.Measurement == "Viscosity")
                            element.SetAttributeValue("Max", VT700Configuration.TocPxg(value.Value, u, DensityForConversion));
						else element.SetAttributeValue("Max", value);
						
						if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("Max"));
					}
				}
			}
		}
		
		/// <summary>
		/// Wraps a Relay element; the same unit rules as AnalogPort apply, but Min and Max map to
		/// the LowerValue and UpperValue attributes.
		/// </summary>
		public class RelayOutput : INotifyPropertyChanged, IMinMaxMeasurement
		{
            private decimal? _densityConversion = null;
			public event PropertyChangedEventHandler PropertyChanged;
			private readonly XElement element;
			private readonly VT700Configuration config;
            /// <summary>
            /// Same density lookup as AnalogPort: manual density if enabled, otherwise the
            /// Status/Density register divided by 10000, with 0.1 returned and not cached when the
            /// read fails.
            /// </summary>
            private decimal DensityForConversion
            {
                get
                {
                    if (!_densityConversion.HasValue)
                    {
                        ManualDensityOptions md = config.DensityOptions;
                        if (md.Enabled)
                        {
                            _densityConversion = md.Density;
                        }
                        else
                        {
                            int[] regvalue = new int[1];
                            XAttribute dens = config.Configuration.Root.Element(config.vtns + "Status").Attribute("Density");
                            int index = dens.Annotations<AttributeProjectionData>().FirstOrDefault().RegisterIndex;
                            regvalue[0] = 0;
                            if (config.Connection.ReadRegisters(index, ref regvalue))
                            {
                                _densityConversion = (decimal)regvalue[0] / 10000;
                            }
                            else
                            {
                                return new decimal(.1);
                            }
                        }
                    }

                    return _densityConversion.Value;
                }
            }
			
			internal RelayOutput(VT700Configuration c, XElement e)
			{
				this.element = e;
				this.config = c;
			}
			
			public string Index { get { return element.Attribute("Index").Value; } }
			/// <summary>
			/// The Measurement attribute must exist, since both the getter and UnitsFor rely on it.
			/// </summary>
			public string Measurement
			{
				get { return element.Attribute("Measurement").Value; }
				set
                {	element.Attribute("Measurement").Value = value;
					if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("Measurement"));
                }
			}
			public string TriggerResponse
			{
				get { return element.Attribute("TriggerResponse").Value; }
				set
				{
					element.Attribute("TriggerResponse").Value = value;
					if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("TriggerResponse"));
				}
			}
			/// <summary>
			/// Min is the relay's LowerValue attribute, shown in the measurement's display units; a
			/// missing attribute reads as null.
			/// </summary>
			public decimal? Min
			{
				get
				{
					string u = config.UnitsFor(Measurement);
					decimal? lv = (decimal?)element.Attribute("LowerValue");
					if (u == "F" && lv != null)
                        return VT700Configuration.ToFahrenheit(lv.Value);
                    else if (this.Measurement == "Viscosity" && lv != null)
                        return VT700Configuration.FromcPxg(lv.Value, u, DensityForConversion);
					
					return lv;
				}
				// Null removes LowerValue silently; other values are converted from Fahrenheit or
				// from the viscosity display unit before they are stored.
				set
				{
					if (value == null)
					{
						XAttribute a = element.Attribute("LowerValue");
						if (a != null) a.Remove();
					}
					else
					{
						string u = config.UnitsFor(Measurement);
						if (u == "F")
							element.SetAttributeValue("LowerValue", VT700Configuration.ToCentigrade(value.Value));
                        else if (this.Measurement == "Viscosity")
                            element.SetAttributeValue("LowerValue", VT700Configuration.TocPxg(value.Value, u, DensityForConversion));
						else element.SetAttributeValue("LowerValue", value);
						
						if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("Min"));
					}
				}
			}
			/// <summary>
			/// Max is the relay's UpperValue attribute, with the same conversions as Min.
			/// </summary>
			public decimal? Max
			{
				get
				{
					string u = config.UnitsFor(Measurement);
					decimal? uv = (decimal?)element.Attribute("UpperValue");
					if (u == "F" && uv != null)
                        return VT700Configuration.ToFahrenheit(uv.Value);
                    else if (this.Measurement == "Viscosity" && uv != null)
                        return VT700Configuration.FromcPxg(uv.Value, u, DensityForConversion);
					
					return uv;
				}
				set
				{
					if (value == null)
					{
						XAttribute a = element.Attribute("UpperValue");
						if (a != null) a.Remove();
					}
					else
					{
						string u = config.UnitsFor(Measurement);
						if (u == "F")
							element.SetAttributeValue("UpperValue", VT700Configuration.ToCentigrade(value.Value));
                        else if (this.Measurement == "Viscosity")
                            element.SetAttributeValue("UpperValue", VT700Configuration.TocPxg(value.Value, u, DensityForConversion));
						else element.SetAttributeValue("UpperValue", value);
						
						if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("Max"));
					}
				}
			}
		}
		
		/// <summary>
		/// Wraps the Options/ManualDensity element; attributes that are absent read as false or 0,
		/// and setters create them.
		/// </summary>
		public class ManualDensityOptions
		{
			private XElement element;
			
			public bool Enabled
			{
				// A missing or false Enabled attribute reads as false.
				get { bool? e = (bool?)element.Attribute("Enabled"); return e != null && e.Value; }
				set { element.SetAttributeValue("Enabled", value); }
			}

			public decimal Density
			{
				// A missing Density attribute reads as 0; DensityForConversion passes this value
				// straight to the viscosity conversions when Enabled is true.
				get { decimal? d = (decimal?)element.Attribute("Density"); return d != null ? d.Value : 0.0m; }
				set { element.SetAttributeValue("Density", value); }
			}

			public decimal Min
			{
				get { decimal? d = (decimal?)element.Attribute("Min"); return d != null ? d.Value : 0.0m; }
				set { element.SetAttributeValue("Min", value); }
			}

			public decimal Max
			{
				get { decimal? d = (decimal?)element.Attribute("Max"); return d != null ? d.Value : 0.0m; }
				set { element.SetAttributeValue("Max", value); }
			}
			
			internal ManualDensityOptions(XElement e)
			{
				this.element = e;
			}
		}
		
		/// <summary>
		/// Wraps the Options element; each property looks up its child element by name on every
		/// call, so that child must exist or the get or set throws.
		/// </summary>
		public class MiscOptions
		{
			private XElement element;

			#region properties
			public bool TimeAverageViscosityEnabled
			{
				get
				{
					// A missing Enabled attribute on the TimeAverageViscosity child reads as
					// false.
					bool? e = (bool?)element.Element(element.Name.Namespace + "TimeAverageViscosity").Attribute("Enabled");
					return e != null && e.Value;
				}
				set { element.Element(element.Name.Namespace + "TimeAverageViscosity").SetAttributeValue("Enabled", value); }
			}

			public decimal TimeAverageViscosityAverageSpan
			{
				get
				{
					// A missing AverageSpan reads as 0.
					decimal? d = (decimal?)element.Element(element.Name.Namespace + "TimeAverageViscosity").Attribute("AverageSpan");
					return d != null ? d.Value : 0.0m;
				}
				set { element.Element(element.Name.Namespace + "TimeAverageViscosity").SetAttributeValue("AverageSpan", value); }
			}

			public bool DomeTempEnabled
			{
				get
				{
					bool? e = (bool?)element.Element(element.Name.Namespace + "DomeTemp").Attribute("Enabled");
					return e != null && e.Value;
				}
				set { element.Element(element.Name.Namespace + "DomeTemp").SetAttributeValue("Enabled", value); }
			}

			public bool ProbeTempEnabled
			{
				get
				{
					bool? e = (bool?)element.Element(element.Name.Namespace + "ProbeTemp").Attribute("Enabled");
					return e != null && e.Value;
				}
				set { element.Element(element.Name.Namespace + "ProbeTemp").SetAttributeValue("Enabled", value); }
			}

			public bool CableLengthEnabled
			{
				get
				{
					bool? e = (bool?)element.Element(element.Name.Namespace + "CableLength").Attribute("Enabled");
					return e != null && e.Value;
				}
				set { element.Element(element.Name.Namespace + "CableLength").SetAttributeValue("Enabled", value); }
			}

			/// <summary>
			/// The Length attribute on CableLength; missing reads as 0.
			/// </summary>
			public decimal CableLength
			{
				get
				{
					decimal? d = (decimal?)element.Element(element.Name.Namespace + "CableLength").Attribute("Length");
					return d != null ? d.Value : 0.0m;
				}
				set { element.Element(element.Name.Namespace + "CableLength").SetAttributeValue("Length", value); }
			}
			#endregion

			internal MiscOptions(XElement e)
			{
				this.element = e;
			}
		}
		
		/// <summary>
		/// Wraps Options/TemperatureCompensation; the three temperatures are stored in Celsius and
		/// converted according to the configuration's TemperatureUnits, while the two viscosities
		/// are passed through as stored.
		/// </summary>
		public class TemperatureCompensation
		{
			private readonly XElement element;
			private readonly VT700Configuration config;
			
			#region properties
			public double HighTemperature
			{
				get
				{
					string u = config.TemperatureUnits;
					// Converts through decimal, so Fahrenheit readings are rounded to three
					// places: a stored 25 reads as 77. A missing attribute reads as 0 even in
					// Fahrenheit.
					double? high = (double?)element.Attribute("HighTemperature");
					if (u == "F" && high != null)
						return (double)VT700Configuration.ToFahrenheit((decimal)high.Value);
						
					return high != null ? high.Value : 0.0;
				}
				set
				{
					string u = config.TemperatureUnits;
					// In Fahrenheit the value is turned back to Celsius before storing: 212 is
					// stored as 100.
					if (u == "F") element.SetAttributeValue("HighTemperature", (double)VT700Configuration.ToCentigrade((decimal)value));
					else element.SetAttributeValue("HighTemperature", value);
				}
			}

			public double LowTemperature
			{
				get
				{
					string u = config.TemperatureUnits;
					double? low = (double?)element.Attribute("LowTemperature");
					if (u == "F" && low != null)
						return (double)VT700Configuration.ToFahrenheit((decimal)low.Value);
						
					return low != null ? low.Value : 0.0;
				}
				set
				{
					string u = config.TemperatureUnits;
					if (u == "F") element.SetAttributeValue("LowTemperature", (double)VT700Configuration.ToCentigrade((decimal)value));
					else element.SetAttributeValue("LowTemperature", value);
				}
			}

			public double NominalTemperature
			{
				get
				{
					string u = config.TemperatureUnits;
					double? nom = (double?)element.Attribute("NominalTemperature");
					if (u == "F" && nom != null)
						return (double)VT700Configuration.ToFahrenheit((decimal)nom.Value);
						
					return nom != null ? nom.Value : 0.0;
				}
				set
				{
					string u = config.TemperatureUnits;
					if (u == "F") element.SetAttributeValue("NominalTemperature", (double)VT700Configuration.ToCentigrade((decimal)value));
					else element.SetAttributeValue("NominalTemperature", value);
				}
			}

			/// <summary>
			/// No unit conversion; a missing attribute reads as 0.
			/// </summary>
			public double HighViscosity
			{
				get
				{
					double? e = (double?)element.Attribute("HighViscosity");
					return e != null ? e.Value : 0.0;
				}
				set { element.SetAttributeValue("HighViscosity", value); }
			}

			public double LowViscosity
			{
				get
				{
					double? e = (double?)element.Attribute("LowViscosity");
					return e != null ? e.Value : 0.0;
				}
				set { element.SetAttributeValue("LowViscosity", value); }
			}
			#endregion

			internal TemperatureCompensation(VT700Configuration c, XElement xElement)
			{
				config = c;
				element = xElement;
			}
		}
		
		/// <summary>
		/// Wraps a DisplayLine element; Index, Primary and Secondary must all exist as attributes.
		/// </summary>
		public class DisplayLine
		{
			private XElement element;

			public string Index { get { return element.Attribute("Index").Value; } }
			
			#region properties
			public string Primary
			{
				get { return element.Attribute("Primary").Value; }
				set { element.Attribute("Primary").Value = value; }
			}

			public string Secondary
			{
				get { return element.Attribute("Secondary").Value; }
				set { element.Attribute("Secondary").Value = value; }
			}
			#endregion

			internal DisplayLine(XElement e)
			{
				this.element = e;
			}
		}

		/// <summary>
		/// Wraps an Alarm element; its measurement name comes from the constructor, and Min and Max
		/// map to LowerValue and UpperValue.
		/// </summary>
		public class Alarm : INotifyPropertyChanged
		{
			private decimal? _densityConversion = null;
			public event PropertyChangedEventHandler PropertyChanged;
			private readonly XElement element;
			private readonly VT700Configuration config;
            /// <summary>
            /// Same density lookup as the port wrappers: manual density if enabled, otherwise the
            /// Status/Density register divided by 10000, with 0.1 returned and not cached when the
            /// read fails.
            /// </summary>
            private decimal DensityForConversion
            {
                get
                {
                    if (!_densityConversion.HasValue)
                    {
                        ManualDensityOptions md = config.DensityOptions;
                        if (md.Enabled)
                        {
                            _densityConversion = md.Density;
                        }
                        else
                        {
                            int[] regvalue = new int[1];
                            XAttribute dens = config.Configuration.Root.Element(config.vtns + "Status").Attribute("Density");
                            int index = dens.Annotations<AttributeProjectionData>().FirstOrDefault().RegisterIndex;
                            regvalue[0] = 0;
                            if (config.Connection.ReadRegisters(index, ref regvalue))
                            {
                                _densityConversion = (decimal)regvalue[0] / 10000;
                            }
                            else
                            {
                                return new decimal(.1);
                            }
                        }
                    }

                    return _densityConversion.Value;
                }
            }

			#region properties

			/// <summary>
			/// Set once by the constructor and used only to look up units.
			/// </summary>
			public string Measurement { get; private set; }

			public string DisplayLine
			{
				get { return element.Attribute("DisplayLine").Value; }
				set { element.Attribute("DisplayLine").Value = value; }
			}

			public string DisplayMethod
			{
				get { return element.Attribute("DisplayMethod").Value; }
				set { element.Attribute("DisplayMethod").Value = value; }
			}

			/// <summary>
			/// Fahrenheit conversion is checked first, so it applies even to the alarm with Index
			/// "2"; otherwise that alarm's value goes through viscosity conversion and every other
			/// alarm returns the stored value.
			/// </summary>
			public decimal? Min
			{
				get
				{
					string u = config.UnitsFor(Measurement);
					decimal? mine = (decimal?)element.Attribute("LowerValue");
					if (u == "F" && mine != null)
						return VT700Configuration.ToFahrenheit(mine.Value);
					else if (element.Attribute("Index").Value == "2" && mine != null)
						return VT700Configuration.FromcPxg(mine.Value, u, DensityForConversion);

					return mine;
				}
				set
				{
					if (value == null)
					{
						XAttribute a = element.Attribute("LowerValue");
						if (a != null) a.Remove();
					}
					else
					{
						string u = config.UnitsFor(Measurement);
						// The same precedence as the getter: Fahrenheit first, then Index "2" gets
						// TocPxg, and all other values are stored unchanged.
						if (u == "F")
							element.SetAttributeValue("LowerValue", VT700Configuration.ToCentigrade(value.Value));
						else if (element.Attribute("Index").Value == "2")
							element.SetAttributeValue("LowerValue", VT700Configuration.TocPxg(value.Value, u, DensityForConversion));
						else element.SetAttributeValue("LowerValue", value);

						if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("Min"));
					}
				}
			}

			public decimal? Max
			{
				get
				{
					string u = config.UnitsFor(Measurement);
					decimal? maxe = (decimal?)element.Attribute("UpperValue");
					if (u == "F" && maxe != null)
						return VT700Configuration.ToFahrenheit(maxe.Value);
					else if (element.Attribute("Index").Value == "2" && maxe != null)
						return VT700Configuration.FromcPxg(maxe.Value, u, DensityForConversion);

					return maxe;
				}
				set
				{
					if (value == null)
					{
						XAttribute a = element.Attribute("UpperValue");
						if (a != null) a.Remove();
					}
					else
					{
						string u = config.UnitsFor(Measurement);
						if (u == "F")
							element.SetAttributeValue("UpperValue", VT700Configuration.ToCentigrade(value.Value));
						else if (element.Attribute("Index").Value == "2")
							element.SetAttributeValue("UpperValue", VT700Configuration.TocPxg(value.Value, u, DensityForConversion));
						else element.SetAttributeValue("UpperValue", value);

						if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("Max"));
					}
				}
			}
			#endregion

			/// <summary>
			/// MeasurementName is supplied by Alarms, which looks it up from the alarm's Index.
			/// </summary>
			internal Alarm(VT700Configuration c, XElement e, string MeasurementName)
			{
				this.element = e;
				this.config = c;
				this.Measurement = MeasurementName;
			}
		}

		/// <summary>
		/// Wraps one CalibrationValue row; BeginCalibration and EndCalibration run a one-second
		/// polling loop that fills in the row's frequency, AD values and probe temperature from the
		/// device.
		/// </summary>
		public class Calibration : INotifyPropertyChanged
		{
		  private VT700Configuration owner;
		  public event PropertyChangedEventHandler PropertyChanged;
		  private XElement element;
		  #region properties
		  public int Index
		  {
		    // The explicit cast throws if the Index attribute is absent; LotNumber behaves the
		    // same way.
		    get { return (int)element.Attribute("Index"); }
		    set
		    {
          element.SetAttributeValue("Index", value);
          if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("Index"));
        }
		  }
		  public int LotNumber
		  {
		    get { return (int)element.Attribute("LotNumber"); }
		    set
		    {
		      element.SetAttributeValue("LotNumber", value);
          if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("LotNumber"));
        }
		  }
		  public decimal? Viscosity
		  {
		    // The reference viscosity is kept in the row's Value attribute, not in a Viscosity
		    // attribute.
		    get { return (decimal?)element.Attribute("Value"); }
		    set
		    {
          if (value == null)
          {
            XAttribute a = element.Attribute("Value");
            if (a != null) a.Remove();
          }
		      else
		      {
		        element.SetAttributeValue("Value", value);
		      }

          // ViscosityIsValid is announced too, because it depends only on whether Value is
          // present.
          if (this.PropertyChanged != null)
          {
            this.PropertyChanged(this, new PropertyChangedEventArgs("ViscosityIsValid"));
            this.PropertyChanged(this, new PropertyChangedEventArgs("Viscosity"));
          }
        }
		  }
		  /// <summary>
		  /// Returns the first non-zero of ADValue1 and ADValue2, otherwise ADValue3 as it stands,
		  /// even when that is zero or null: 0, 512, 700 gives 512.
		  /// </summary>
		  public int? ADDValue
		  {
		    get
		    {
		      int?[] v = { (int?)element.Attribute("ADValue1"), (int?)element.Attribute("ADValue2"), (int?)element.Attribute("ADValue3") };
		      if (v[0] != null && v[0].Value != 0) return v[0];
		      if (v[1] != null && v[1].Value != 0) return v[1];
		      return v[2];
		    }
		  }
      public int? ADValue1
      {
        get { return (int?)element.Attribute("ADValue1"); }
        set
        {
          // Null removes the attribute; setting a value creates or replaces it and raises
          // PropertyChanged in both cases.
          if (value == null)
          {
            XAttribute a = element.Attribute("ADValue1");
            if (a != null) a.Remove();
          }

          element.SetAttributeValue("ADValue1", value);
          if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("ADValue1"));
        }
      }
      public int? ADValue2
      {
        get { return (int?)element.Attribute("ADValue2"); }
        set
        {
          if (value == null)
          {
            XAttribute a = element.Attribute("ADValue2");
            if (a != null) a.Remove();
          }

          element.SetAttributeValue("ADValue2", value);
          if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("ADValue2"));
        }
      }
      public int? ADValue3
      {
        get { return (int?)element.Attribute("ADValue3"); }
        set
        {
          if (value == null)
          {
            XAttribute a = element.Attribute("ADValue3");
            if (a != null) a.Remove();
          }

          element.SetAttributeValue("ADValue3", value);
          if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("ADValue3"));
        }
      }
		  public double? Frequency
		  {
        get { return (double?)element.Attribute("Frequency"); }
        set
        {
          if (value == null)
          {
            XAttribute a = element.Attribute("Frequency");
            if (a != null) a.Remove();
          }

          element.SetAttributeValue("Frequency", value);
          if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("Frequency"));
        }
      }
		  /// <summary>
		  /// A missing attribute reads as 0.
		  /// </summary>
		  public float ProbeTemperature
		  {
        get
        {
          XAttribute a = element.Attribute("ProbeTemperature");
          return a != null ? (float)a : 0;
        }
        set
        {
		      element.SetAttributeValue("ProbeTemperature", value);
		      if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("ProbeTemperature"));
        }
      }

      /// <summary>
      /// Depends only on whether Value is present, not on its number.
      /// </summary>
      public bool ViscosityIsValid
      {
        get { return element.Attribute("Value") != null; }
      }
		  #endregion
		  #region Calibration interface
		  /// <summary>
		  /// Flag read by the polling loop; calTask holds that loop's task until EndCalibration
		  /// clears it.
		  /// </summary>
		  bool _inProgress = false;
		  Task calTask = null;
		  public bool IsOperationInProgress
		  {
		    get { return _inProgress; }
		    // Clearing the flag blocks the calling thread for 1200 ms before notifying.
		    // _inProgress already holds false during that pause, so the polling loop stops after
		    // its current one-second sleep.
		    set
		    {
		      _inProgress = value;
          if (!_inProgress) Thread.Sleep(1200);
          if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("IsOperationInProgress"));
        }
		  }

		  /// <summary>
		  /// Returns false, starting nothing, when Value is absent, the connection is closed or a
		  /// Status register mapping is missing. Otherwise it starts the polling task and returns
		  /// true at once, without waiting for any read.
		  /// </summary>
		  public bool BeginCalibration(Dispatcher guiThread)
		  {
		    if (!this.ViscosityIsValid) return false;
		    if (!owner.Connection.IsOpen) return false;
		    int freqIndex = -1, add1Index = -1, add2Index = -1, add3Index = -1, probeIndex = -1;
		    try
		    {
          // All five Status attributes and their annotations are looked up inside the try, so a
          // missing one (a null dereference) makes the method return false.
          XAttribute freq = owner.Configuration.Root.Element(owner.vtns + "Status").Attribute("Frequency");
          XAttribute add1 = owner.Configuration.Root.Element(owner.vtns + "Status").Attribute("ADValue1");
          XAttribute add2 = owner.Configuration.Root.Element(owner.vtns + "Status").Attribute("ADValue2");
          XAttribute add3 = owner.Configuration.Root.Element(owner.vtns + "Status").Attribute("ADValue3");
          XAttribute probe = owner.Configuration.Root.Element(owner.vtns + "Status").Attribute("ProbeTemperature");
          freqIndex = freq.Annotations<VT700Configuration.AttributeProjectionData>().FirstOrDefault().RegisterIndex;
          add1Index = add1.Annotations<VT700Configuration.AttributeProjectionData>().FirstOrDefault().RegisterIndex;
          add2Index = add2.Annotations<VT700Configuration.AttributeProjectionData>().FirstOrDefault().RegisterIndex;
          add3Index = add3.Annotations<VT700Configuration.AttributeProjectionData>().FirstOrDefault().RegisterIndex;
          probeIndex = probe.Annotations<VT700Configuration.AttributeProjectionData>().FirstOrDefault().RegisterIndex;
		    }
		    catch (Exception)
		    {
		      return false;
		    }

		    // The flag is set before the task starts; the loop is a do-while, so it polls at least
		    // once anyway.
		    this.IsOperationInProgress = true;

        calTask = Task.Factory.StartNew(
          () =>
          {
            int[] regvalue = new int[1];

            // Runs on the GUI thread because the owner is a DependencyObject; setting
            // ViscosityUnderMeasurement also writes that value to the device register.
            DispatcherExtensions.InvokeIfNeeded(guiThread, () =>
            {
              this.owner.IsOperationInProgress = true;
              this.owner.ViscosityUnderMeasurement = (double)this.Viscosity.Value;
            });

            do
            {
              // Each pass reads the registers inside the dispatcher call, so the property setters
              // and their PropertyChanged events run on the GUI thread. regvalue is reset to 0
              // before every read, and a failed read leaves the property unchanged.
              DispatcherExtensions.InvokeIfNeeded(guiThread, () =>
              {
                regvalue[0] = 0;
                // The frequency register holds thousandths: a raw 32768 gives 32.768.
                if (owner.Connection.ReadRegisters(freqIndex, ref regvalue)) this.Frequency = (float)regvalue[0] / 1000;
                regvalue[0] = 0;
                if (owner.Connection.ReadRegisters(add1Index, ref regvalue)) this.ADValue1 = regvalue[0];
                regvalue[0] = 0;
                if (owner.Connection.ReadRegisters(add2Index, ref regvalue)) this.ADValue2 = regvalue[0];
                regvalue[0] = 0;
                if (owner.Connection.ReadRegisters(add3Index, ref regvalue)) this.ADValue3 = regvalue[0];
                // ADDValue is computed from the three AD values, so its change is raised by hand
                // after they are updated.
                if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("ADDValue"));
                regvalue[0] = 0;
                // The probe temperature is scaled by 1000 as well: a raw 23500 gives 23.5.
                if (owner.Connection.ReadRegisters(probeIndex, ref regvalue)) this.ProbeTemperature = (float)regvalue[0] / 1000;
              });

              Thread.Sleep(1000);
            } while (this.IsOperationInProgress);
          }
        );

		    return true;
		  }

		  /// <summary>
		  /// Clearing the flag takes 1200 ms, then the task gets up to six waits of 250 ms, 1.5 s
		  /// in all. The task reference is then dropped and ViscosityUnderMeasurement is reset to
		  /// 0, which writes 0 to the device if the connection is open.
		  /// </summary>
		  public void EndCalibration()
		  {
		    if (calTask != null)
		    {
          if (IsOperationInProgress)
          {
            IsOperationInProgress = false;
            for (int i = 0; i < 6; ++i)
            {
              if (calTask.Wait(250)) break;
            }
          }
          calTask = null;
          owner.ViscosityUnderMeasurement = 0;
        }
		  }

		  /// <summary>
		  /// Detaches the row from Configuration; while TrackChanges is on, the change handlers see
		  /// the removal. The wrapper stays in Calibrations until the collection is rebuilt.
		  /// </summary>
		  public void Remove()
		  {
		    element.Remove();
		  }
		  #endregion


			public Calibration (VT700Configuration owner, XElement e)
			{
				this.owner = owner;
				this.element = e;
			}
		}
		
		/// <summary>
		/// Wraps one ValidationValue row; Accuracy is the relative error of the measured viscosity
		/// against the reference, (measured − reference) / reference, so a reference of 100 and a
		/// measured 103 give 0.03.
		/// </summary>
		public class Validation : INotifyPropertyChanged
		{
			private VT700Configuration owner;
			public event PropertyChangedEventHandler PropertyChanged;
			private XElement element;
			#region properties
			public int Index
			{
				get { return (int)element.Attribute("Index"); }
				set
				{
					element.SetAttributeValue("Index", value);
					if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("Index"));
				}
			}
			public int LotNumber
			{
				get { return (int)element.Attribute("LotNumber"); }
				set
				{
					element.SetAttributeValue("LotNumber", value);
					if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("LotNumber"));
				}
			}
			/// <summary>
			/// The reference viscosity is kept in the row's Viscosity attribute.
			/// </summary>
			public decimal? Viscosity
			{
				get { return (decimal?)element.Attribute("Viscosity"); }
				set
				{
					if (value == null)
					{
						XAttribute a = element.Attribute("Viscosity");
						if (a != null) a.Remove();
					}
					else
					{
						element.SetAttributeValue("Viscosity", value);
					}

					if (this.PropertyChanged != null)
					{
						this.PropertyChanged(this, new PropertyChangedEventArgs("ViscosityIsValid"));
						this.PropertyChanged(this, new PropertyChangedEventArgs("Viscosity"));
					}

					// Accuracy is recomputed on every set and is null when either viscosity is
					// missing or zero, which also prevents a division by zero.
					this.Accuracy =
						value != null && value.Value != 0 && this.MeasuredViscosity != null && this.MeasuredViscosity != 0
						? (this.MeasuredViscosity - value) / value
						: null;
					}
			}
			public decimal? MeasuredViscosity
			{
				get { return (decimal?)element.Attribute("MeasuredViscosity"); }
				set
				{
					if (value == null)
					{
						XAttribute a = element.Attribute("MeasuredViscosity");
						if (a != null) a.Remove();
					}

					// A null value has already been removed above; setting a value creates or
					// replaces the attribute.
					element.SetAttributeValue("MeasuredViscosity", value);

					if (this.PropertyChanged != null)
					{
						this.PropertyChanged(this, new PropertyChangedEventArgs("MeasuredViscosity"));
					}

					// Same formula seen from the measured side: reference 50 and measured 49 give
					// −0.02.
					this.Accuracy =
						this.Viscosity != null && this.Viscosity != 0 && value != null && value != 0
						? (value.Value - this.Viscosity.Value) / this.Viscosity.Value : (decimal?)null;
				}
			}
			public float ProbeTemperature
			{
				get
				{
					XAttribute a = element.Attribute("ProbeTemperature");
					return a != null ? (float)a : 0;
				}
				set
				{
					element.SetAttributeValue("ProbeTemperature", value);
					if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("ProbeTemperature"));
				}
			}

			/// <summary>
			/// Accuracy is kept only in memory and never written to the XML.
			/// </summary>
			private decimal? _accuracy = null;
			public decimal? Accuracy
			{
			  get { return this._accuracy; }
			  set
			  {
			    this._accuracy = value;
          if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("Accuracy"));
        }
			}

			public bool ViscosityIsValid
			{
				get { return element.Attribute("Viscosity") != null; }
			}
			#endregion
			#region Validation interface
			bool _inProgress = false;
			Task valTask = null;
			public bool IsOperationInProgress
			{
				get { return _inProgress; }
				set
				{
					_inProgress = value;
					if (!_inProgress) Thread.Sleep(1200);
					if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("IsOperationInProgress"));
				}
			}

			/// <summary>
			/// Same pattern as BeginCalibration, but it polls only the Status Viscosity and
			/// ProbeTemperature registers; it returns false when the reference viscosity is absent,
			/// the connection is closed or a mapping is missing.
			/// </summary>
			public bool BeginValidation(Dispatcher guiThread)
			{
				if (!this.ViscosityIsValid) return false;
				if (!owner.Connection.IsOpen) return false;
				int viscIndex = -1, probeIndex = -1;
				try
				{
					XAttribute visc = owner.Configuration.Root.Element(owner.vtns + "Status").Attribute("Viscosity");
					XAttribute probe = owner.Configuration.Root.Element(owner.vtns + "Status").Attribute("ProbeTemperature");
					viscIndex = visc.Annotations<VT700Configuration.AttributeProjectionData>().FirstOrDefault().RegisterIndex;
					probeIndex = probe.Annotations<VT700Configuration.AttributeProjectionData>().FirstOrDefault().RegisterIndex;
				}
				catch (Exception)
				{
					return false;
				}

				this.IsOperationInProgress = true;

				valTask = Task.Factory.StartNew(
				  () =>
				  {
					int[] regvalue = new int[1];

					DispatcherExtensions.InvokeIfNeeded(guiThread, () =>
					{
					  this.owner.IsOperationInProgress = true;
					  // Publishes the reference viscosity to the device through the owner's
					  // ViscosityUnderMeasurement setter.
					  this.owner.ViscosityUnderMeasurement = (double)this.Viscosity.Value;
					});

					do
					{
					  DispatcherExtensions.InvokeIfNeeded(guiThread, () =>
					  {
						regvalue[0] = 0;
						// A raw 12345 becomes 12.345; setting MeasuredViscosity also recomputes
						// Accuracy on the GUI thread.
						if (owner.Connection.ReadRegisters(viscIndex, ref regvalue)) this.MeasuredViscosity = (decimal)((double)regvalue[0] / 1000);
						regvalue[0] = 0;
						if (owner.Connection.ReadRegisters(probeIndex, ref regvalue)) this.ProbeTemperature = (float)regvalue[0] / 1000;
					  });

					  Thread.Sleep(1000);
					} while (this.IsOperationInProgress);

				  }
				);

				return true;
				  }

			/// <summary>
			/// Stops the loop the same way EndCalibration does: a 1200 ms clear, up to 1.5 s of
			/// waiting, then ViscosityUnderMeasurement is reset to 0.
			/// </summary>
			public void EndValidation()
			{
				if (valTask != null)
				{
				  if (IsOperationInProgress)
				  {
					IsOperationInProgress = false;
					for (int i = 0; i < 6; ++i)
					{
					  if (valTask.Wait(250)) break;
					}
				  }
				  valTask = null;
				  owner.ViscosityUnderMeasurement = 0;
				}
			}

			public void Remove()
			{
				element.Remove();
			}
			#endregion
			
			
			/// <summary>
			/// Accuracy is computed at construction from the attributes already in the row, so rows
			/// loaded from a file show it at once.
			/// </summary>
			public Validation(VT700Configuration owner, XElement e)
			{
				this.owner = owner;
				this.element = e;
			  this.Accuracy =
			    this.Viscosity != null && this.Viscosity != 0 && this.MeasuredViscosity != null && this.MeasuredViscosity != 0
			    ? (this.MeasuredViscosity - this.Viscosity) / this.Viscosity : (decimal?)null;
			}
		}
		
		/// <summary>
		/// Shared base for probe and dome temperature calibration rows; a subclass picks the Status
		/// attribute to poll through ADDValue and the owner property to publish to through
		/// TemperatureUnderMeasurement.
		/// </summary>
		public abstract class TemperatureCalibrationProcedure : INotifyPropertyChanged
		{
			protected VT700Configuration owner;
			public event PropertyChangedEventHandler PropertyChanged;
			private XElement element;
			#region properties
			public int Index
			{
				get { return (int)element.Attribute("Index"); }
				set
				{
					element.SetAttributeValue("Index", value);
					if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("Index"));
				}
			}
			
			public int LotNumber
			{
				get { return (int)element.Attribute("LotNumber"); }
				set
				{
					element.SetAttributeValue("LotNumber", value);
					if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("LotNumber"));
				}
			}
			
			public double? Temperature
			{
				get { return (double?)element.Attribute("Temperature"); }
				set
				{
					if (value == null)
					{
						XAttribute a = element.Attribute("Temperature");
						if (a != null) a.Remove();
					}
					else
					{
						element.SetAttributeValue("Temperature", value);
					}

					if (this.PropertyChanged != null)
					{
						this.PropertyChanged(this, new PropertyChangedEventArgs("TemperatureIsValid"));
						this.PropertyChanged(this, new PropertyChangedEventArgs("Temperature"));
					}
				}
			}
			/// <summary>
			/// Name of the Status attribute whose register holds the raw reading to capture.
			/// </summary>
			public abstract string ADDValue { get; }
			/// <summary>
			/// The raw register reading, stored without scaling; null removes it.
			/// </summary>
			public int? Value
			{
				get { return (int?)element.Attribute("Value"); }
				set
				{
					if (value == null)
					{
						XAttribute a = element.Attribute("Value");
						if (a != null) a.Remove();
					}
			
					element.SetAttributeValue("Value", value);
					if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("Value"));
				}
			}
			/// <summary>
			/// Each subclass routes this to one of the owner's properties, and those properties
			/// write to the device register.
			/// </summary>
			public abstract double TemperatureUnderMeasurement { get; protected set; }
			
			public bool TemperatureIsValid { get { return element.Attribute("Temperature") != null; } }
			#endregion
			
			#region Calibration interface
			bool _inProgress = false;
			Task calTask = null;
			public bool IsOperationInProgress
			{
				get { return _inProgress; }
				set
				{
					_inProgress = value;
					if (!_inProgress) Thread.Sleep(1200);
					if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("IsOperationInProgress"));
				}
			}

			/// <summary>
			/// Returns false when Temperature is absent, the connection is closed or the Status
			/// attribute named by ADDValue has no register mapping; otherwise it starts polling and
			/// returns true.
			/// </summary>
			public bool BeginCalibration(Dispatcher guiThread)
			{
				if (!this.TemperatureIsValid) return false;
				if (!owner.Connection.IsOpen) return false;
				int tempaddIndex = -1;
				try
				{
					XAttribute tempadd = owner.Configuration.Root.Element(owner.vtns + "Status").Attribute(this.ADDValue);
					tempaddIndex = tempadd.Annotations<VT700Configuration.AttributeProjectionData>().FirstOrDefault().RegisterIndex;
				}
				catch (Exception)
				{
					return false;
				}

				this.IsOperationInProgress = true;

				calTask = Task.Factory.StartNew(
				  () =>
				  {
					int[] regvalue = new int[1];

					DispatcherExtensions.InvokeIfNeeded(guiThread, () =>
					{
					  this.owner.IsOperationInProgress = true;
					  // Publishes the reference temperature to the device through the subclass's
					  // owner property.
					  this.TemperatureUnderMeasurement = (double)this.Temperature.Value;
					});

					do
					{
					  DispatcherExtensions.InvokeIfNeeded(guiThread, () =>
					  {
						regvalue[0] = 0;
						// The register value is stored exactly as read, with no scaling.
						if (owner.Connection.ReadRegisters(tempaddIndex, ref regvalue)) this.Value = regvalue[0];
					  });

					  Thread.Sleep(1000);
					} while (this.IsOperationInProgress);

				  }
				);

				return true;
				  }

			/// <summary>
			/// After stopping the loop, it resets the published temperature to 0 through the
			/// subclass property.
			/// </summary>
			public void EndCalibration()
			{
				if (calTask != null)
				{
				  if (IsOperationInProgress)
				  {
					IsOperationInProgress = false;
					for (int i = 0; i < 6; ++i)
					{
					  if (calTask.Wait(250)) break;
					}
				  }
				  calTask = null;
				  TemperatureUnderMeasurement = 0;
				}
			}

			public void Remove()
			{
				element.Remove();
			}
			#endregion

			public TemperatureCalibrationProcedure(VT700Configuration owner, XElement e)
			{
				this.owner = owner;
				this.element = e;
			}
		}
		
		/// <summary>
		/// Probe temperature row: polls Status/TempADD and publishes through the owner's
		/// TemperatureUnderMeasurement.
		/// </summary>
		public class TemperatureCalibration : TemperatureCalibrationProcedure
		{
			public override string ADDValue { get { return "TempADD"; } }
			public override double TemperatureUnderMeasurement
			{
				get { return owner.TemperatureUnderMeasurement; }
				protected set { owner.TemperatureUnderMeasurement = value; }
			}
			
			public TemperatureCalibration(VT700Configuration owner, XElement e) : base(owner, e)
			{
			}
		}
		
		/// <summary>
		/// Dome temperature row: polls Status/DomeTempADD and publishes through the owner's
		/// DomeTemperatureUnderMeasurement.
		/// </summary>
		public class DomeTemperatureCalibration : TemperatureCalibrationProcedure
		{
			public override string ADDValue { get { return "DomeTempADD"; } }
			public override double TemperatureUnderMeasurement
			{
				get { return owner.DomeTemperatureUnderMeasurement; }
				protected set { owner.DomeTemperatureUnderMeasurement = value; }
			}
			
			public DomeTemperatureCalibration(VT700Configuration owner, XElement e) : base(owner, e)
			{
			}
		}

		/// <summary>
		/// Has no XML row of its own; Frequency and Phase read and write the owner's DeviceInfo
		/// ResonantFrequency and ResonantPhase, whose setters turn TrackChanges off around the
		/// write.
		/// </summary>
		public class FrequencySweep : INotifyPropertyChanged
		{
			private VT700Configuration owner;
			public event PropertyChangedEventHandler PropertyChanged;

			#region Properties
			public double Frequency
            {
                get { return owner.ResonantFrequency; }
                set
                {   owner.ResonantFrequency = value;
                    if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("Frequency"));
                }
            }
			public double Phase
            {
                get { return owner.ResonantPhase; }
                set
                {   owner.ResonantPhase = value;
                    if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("Phase"));
                }
            }
			#endregion

			#region Frequency Sweep interface
			bool _inProgress = false;
			Task sweepTask = null;
			public bool IsOperationInProgress
			{
				get { return _inProgress; }
				// Unlike the calibration helpers, clearing this flag does not sleep.
				set
				{
					_inProgress = value;
					if (this.PropertyChanged != null) this.PropertyChanged(this, new PropertyChangedEventArgs("IsOperationInProgress"));
				}
			}

			/// <summary>
			/// Returns false if the connection is closed, a DeviceInfo mapping is missing or
			/// writing 1000000 to the phase register fails; the flag is set only after that write
			/// succeeds.
			/// </summary>
			public bool BeginSweep(Dispatcher guiThread)
			{
				int phaseIndex = -1, freqIndex = -1;
				if (!owner.Connection.IsOpen) return false;
				try
				{
					XAttribute phase = owner.Configuration.Root.Element(owner.vtns + "DeviceInfo").Attribute("ResonantPhase");
					XAttribute freq = owner.Configuration.Root.Element(owner.vtns + "DeviceInfo").Attribute("ResonantFrequency");
					phaseIndex = phase.Annotations<VT700Configuration.AttributeProjectionData>().FirstOrDefault().RegisterIndex;
					freqIndex = freq.Annotations<VT700Configuration.AttributeProjectionData>().FirstOrDefault().RegisterIndex;
				}
				catch (Exception)
				{
					return false;
				}

                if (!owner.Connection.WriteRegisters(phaseIndex, new int[] { 1000000 })) return false;

				this.IsOperationInProgress = true;

                sweepTask = Task.Factory.StartNew(
                  () => {
                      int[] regvalue = new int[1];
                      // A plain while loop, so if the flag is cleared before the task runs, no
                      // register is read.
                      while (this.IsOperationInProgress)
                      {
                          DispatcherExtensions.InvokeIfNeeded(guiThread, () =>
                          {
                              regvalue[0] = 0;
                              // Both registers hold thousandths: a raw 32768 gives a frequency of
                              // 32.768.
                              if (owner.Connection.ReadRegisters(freqIndex, ref regvalue)) this.Frequency = (double)regvalue[0] / 1000;
                              regvalue[0] = 0;
                              if (owner.Connection.ReadRegisters(phaseIndex, ref regvalue)) this.Phase = (double)regvalue[0] / 1000;
                              // The sweep keeps going while the device reports phase 1000 or
                              // frequency 0. The loop starts by writing 1000000 to the phase
                              // register, which reads back as 1000 after the divide by 1000, so a
                              // changed phase or a non-zero frequency is what ends the loop. A
                              // sweep stopped by EndSweep stays stopped.
                              this.IsOperationInProgress = this.IsOperationInProgress && (this.Phase == 1000 || this.Frequency == 0);
                          });

                          Thread.Sleep(1000);
                      }
                      // Once the loop ends, whether on its own or through EndSweep, the last
                      // values are written back through the owner's properties on the GUI thread.
                      DispatcherExtensions.InvokeIfNeeded(guiThread, () =>
                      {
                          this.owner.ResonantFrequency = this.Frequency;
                          this.owner.ResonantPhase = this.Phase;
                      });
                  }
                );

				return true;
            }

            /// <summary>
            /// When the loop has already ended on its own, the flag is false and no wait happens;
            /// the task reference is simply dropped.
            /// </summary>
            public void EndSweep()
            {
                if (sweepTask != null)
                {
                    if (IsOperationInProgress)
                    {
                        IsOperationInProgress = false;
                        for (int i = 0; i < 6; ++i)
                        {
                            if (sweepTask.Wait(250)) break;
                        }
                    }
                    sweepTask = null;
                }
            }

			/// <summary>
			/// Has no element to detach, so it does nothing.
			/// </summary>
			public void Remove()
			{
			}
			#endregion


			/// <summary>
			/// Starts with the flag cleared; no handler can be attached yet, so no event reaches
			/// anyone.
			/// </summary>
			public FrequencySweep(VT700Configuration owner)
			{
				this.owner = owner;
				this.IsOperationInProgress = false;
			}
		}

		/// <summary>
		/// Implemented by AnalogPort and RelayOutput, so both kinds of row can be bound to the same
		/// Min and Max editing.
		/// </summary>
		public interface IMinMaxMeasurement
		{
			string Measurement { get; set; }
			decimal? Min { get; set; }
			decimal? Max { get; set; }
		}
		
		public XDocument Configuration
		{
			get { return (XDocument)GetValue(ConfigurationProperty); }
			set { SetValue(ConfigurationProperty, value); }
		}

		/// <summary>
		/// Copy of the first document loaded through FileName, set only once; SendDefaultsToSlave
		/// and LoadDataFromSlave each start from a fresh copy of it.
		/// </summary>
		protected XDocument DefaultConfiguration { get; set; }

		public ModbusConnection Connection
		{
			get { return (ModbusConnection)GetValue(ConnectionProperty); }
			set { SetValue(ConnectionProperty, value); }
		}

		public ModbusProjection Projection
		{
			get { return (ModbusProjection)GetValue(ProjectionProperty); }
			set { SetValue(ProjectionProperty, value); }
		}

		public ObservableCollection<Calibration> Calibrations
		{
			get { return (ObservableCollection<Calibration>)GetValue(CalibrationsProperty); }
			set { SetValue(CalibrationsProperty, value); }
		}

		public ObservableCollection<Validation> Validations
		{
			get { return (ObservableCollection<Validation>)GetValue(ValidationsProperty); }
			set { SetValue(ValidationsProperty, value); }
		}

		public ObservableCollection<TemperatureCalibration> TemperatureCalibrations
		{
			get { return (ObservableCollection<TemperatureCalibration>)GetValue(TemperatureCalibrationsProperty); }
			set { SetValue(TemperatureCalibrationsProperty, value); }
		}

		public ObservableCollection<DomeTemperatureCalibration> DomeTemperatureCalibrations
		{
			get { return (ObservableCollection<DomeTemperatureCalibration>)GetValue(DomeTemperatureCalibrationsProperty); }
			set { SetValue(DomeTemperatureCalibrationsProperty, value); }
		}

		public bool IsConfigurationBlank
		{
			get { return (bool)GetValue(IsConfigurationBlankProperty); }
			set { SetValue(IsConfigurationBlankProperty, value); }
		}

		public bool IsConfigurationLoaded
		{
			get { return (bool)GetValue(IsConfigurationLoadedProperty); }
			set { SetValue(IsConfigurationLoadedProperty, value); }
		}

		public bool IsOperationInProgress
		{
			get { return (bool)GetValue(IsOperationInProgressProperty); }
			set { SetValue(IsOperationInProgressProperty, value); }
		}

		public bool TrackChanges
		{
			get { return (bool)GetValue(TrackChangesProperty); }
			set { SetValue(TrackChangesProperty, value); }
		}

		/// <summary>
		/// Changes maps a mapping path such as "Units_Temperature" to the live attribute to send;
		/// OriginalValues holds a detached copy of that attribute from before its first edit, for
		/// UndoChanges; ElementChanges maps element paths to Calibration and Validation elements.
		/// </summary>
		private Dictionary<string, XAttribute> Changes = new Dictionary<string, XAttribute>();
		private Dictionary<string, XAttribute> OriginalValues = new Dictionary<string, XAttribute>();
		private Dictionary<string, XElement> ElementChanges = new Dictionary<string, XElement>();
		private string _filename;
		
	  /// <summary>
	  /// Setting a name loads that file at once and replaces Configuration; a relative name
	  /// resolves against the current directory, or the executable's directory in design mode.
	  /// </summary>
	  public string FileName
	  {
	    get { return _filename; }
	    set
	    {
	      _filename = value;
        if (Configuration != null)
        {
          // The old document's handlers are detached first, so loading and trimming the new one is
          // not recorded as edits.
          Configuration.Changed -= Configuration_Changed;
          Configuration.Changing -= Configuration_Changing;
        }
        Changes.Clear();
        OriginalValues.Clear();
        if (DesignerProperties.GetIsInDesignMode(this))
        {
          string example_files = AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => assembly.CodeBase.EndsWith(".exe"))
            .Select(assembly => System.IO.Path.GetDirectoryName(assembly.CodeBase.Replace("file:///", ""))).FirstOrDefault();
          _filename = example_files + "/" + _filename;
        }
        // The stream is opened read-only and closed once the document has been parsed.
        using (var fs = new System.IO.FileStream(_filename, System.IO.FileMode.Open, System.IO.FileAccess.Read))
        using (var reader = XmlTextReader.Create(fs))
        {
          Configuration = XDocument.Load(reader, LoadOptions.None);
        }

        // Only the first load fills DefaultConfiguration, and it is an independent copy, so later
        // edits to Configuration do not change it.
        if (DefaultConfiguration == null) DefaultConfiguration = new XDocument(Configuration);
        // The Update methods trim blank rows before the handlers are attached, so that trimming is
        // not counted as a change.
        UpdateCalibrations();
        UpdateValidations();
        UpdateTemperatureCalibrations();
        UpdateDomeTemperatureCalibrations();

        Configuration.Changed += Configuration_Changed;
        Configuration.Changing += Configuration_Changing;
        this.IsDirty = false;
	    }
	  }

		public bool IsDirty
		{
		    get { return (bool)GetValue(IsDirtyProperty); }
		    set { SetValue(IsDirtyProperty, value); }
		}

		/// <summary>
		/// The document is marked dirty first and that is undone only when the changed object lies
		/// in no element path; Calibration and Validation changes go to ElementChanges and get
		/// register annotations, while other attributes go to Changes.
		/// </summary>
		private void Configuration_Changed(object sender, XObjectChangeEventArgs e)
		{
		    if (this.TrackChanges == false) return;

		    var isDirty = this.IsDirty;
		    this.IsDirty = true;

            if (sender is XAttribute)
            {
                XAttribute xa = sender as XAttribute;
                // ElementPathOf gives the path below the root, such as
                // "Calibration/CalibrationValue".
                string elementName = ElementPathOf(xa, Configuration);
                if (elementName != null)
                {
                    // Every row of a list gives the same path, so ElementChanges keeps just the
                    // last changed element under that key. The parent is annotated so newly set
                    // attributes get register indexes.
                    if (elementName.StartsWith("Calibration") || elementName.StartsWith("Validation"))
                    {
                        ElementChanges[elementName] = xa.Parent;
                        AnnotateLeafElement(Configuration, xa.Parent);
                    }
                    else if (elementName.StartsWith("Status")) { }
                    else if (e.ObjectChange == XObjectChange.Value)
                    {
                        string key = PathOf(xa, Configuration);
                        Changes[key] = xa;
                    }
                }
                else
                {
                    // data changed in an element we're ignoring, so
                    // un-dirty the doc
                    this.IsDirty = isDirty;
                }
            }
            else if (sender is XElement)
            {
                // Element-level events come from adding or removing child elements, such as
                // calibration rows.
                XElement xe = sender as XElement;
                string elementName = ElementPathOf(xe, Configuration);
                if (elementName == null)
                {
                    this.IsDirty = isDirty;
                }
                else if (elementName.StartsWith("Calibration") || elementName.StartsWith("Validation"))
                {
                    ElementChanges[elementName] = xe;
                    // Only added elements are annotated, so rows appended to a list get register
                    // indexes before they are sent.
                    if (e.ObjectChange == XObjectChange.Add)
                    {
                        AnnotateLeafElement(Configuration, xe);
                    }
                }
            }
		}

        /// <summary>
        /// Runs before each change to take a snapshot of the old value; Status attributes and
        /// changes other than value changes are ignored.
        /// </summary>
        private void Configuration_Changing(object sender, XObjectChangeEventArgs e)
		{
            if (this.TrackChanges == false) return;

			if (sender is XAttribute)
			{
                XAttribute xa = sender as XAttribute;
                string elementName = ElementPathOf(xa, Configuration);
                if (elementName == null || elementName.StartsWith("Status")) return;

				if (e.ObjectChange == XObjectChange.Value)
				{
                    string key = PathOf(xa, Configuration);
					// Only the first change since the lists were last cleared is captured, so
					// OriginalValues always holds the value from before any of the edits.
					if (!OriginalValues.ContainsKey(key))
					{
						// The copy is detached from the document, and the projection annotation is
						// attached to it explicitly.
						XAttribute b = new XAttribute(xa);
						ProjectionData ap = xa.Annotations<AttributeProjectionData>().FirstOrDefault();
						OriginalValues[key] = b;
						if (ap != null) b.AddAnnotation(ap);
					}
				}
			}
		}

        /// <summary>
        /// Puts back the saved text of each changed attribute with tracking off, so the restore is
        /// not recorded. A key with no saved original, such as one added by
        /// MergeAttributesIntoChangeList, throws KeyNotFoundException, is caught and left
        /// unchanged.
        /// </summary>
        public void UndoChanges()
        {
            bool tc = this.TrackChanges;
            this.TrackChanges = false;

            foreach (string key in Changes.Keys)
            {
                try
                {
                    XAttribute oa = OriginalValues[key];
                    XAttribute a = Changes[key];
                    a.SetValue(oa.Value);
                }
                catch (Exception) { }
            }
            OriginalValues.Clear();
            Changes.Clear();
            // TrackChanges goes back to whatever it was before the undo; ElementChanges is not
            // touched.
            this.TrackChanges = tc;
            this.IsDirty = false;
        }

  static void ConnectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
  {
    var self = d as VT700Configuration;
    // A null NewValue, meaning the connection was removed, subscribes nothing.
    if (self != null && e.NewValue != null)
    {
      // Whenever a ModbusConnection changes its IsOpen state, invalidate the list of modifications.
      // This way, undo doesn't apply to changes while off-line, and new changes can be applied.
      var target = e.NewValue as ModbusConnection;
      target.OnPropertyChanged(ModbusConnection.IsOpenProperty, m => self.ConnectionOpenEvent(m));
    }
  }
  /// <summary>
  /// Acts only when the connection that changed is still the current one, and makes the next undo
  /// or send start from an empty change list.
  /// </summary>
  private void ConnectionOpenEvent(ModbusConnection m)
  {
    if (m == this.Connection)
    {
      Changes.Clear();
      this.OriginalValues.Clear();
      this.IsConfigurationLoaded = false;
    }
  }
  
  /// <summary>
  /// Sends a fresh copy of DefaultConfiguration to the device: for each top-level element except
  /// Status, each leaf's mapped attributes are sorted by register index and written as one
  /// consecutive block starting at the lowest index.
  /// </summary>
  public void SendDefaultsToSlave(Action<string, int, int> progress = null)
  {
    XDocument values = new XDocument(DefaultConfiguration);
    AddProjectionAnnotationsTo(values);
    string[] ignoreElements = new []{ "Status" };
    // Status is excluded from the progress total, and the counter advances only for elements that
    // are actually sent.
    int index = 0, maxIndex = values.Root.Elements().Count() - ignoreElements.Length;
    foreach (XElement element in values.Root.Elements())
    {
      string elementName = element.Name.LocalName;
      var proj = element.Annotations<ElementProjectionData>().FirstOrDefault();
      // Elements with no projection annotation are skipped along with Status.
      if (ignoreElements.FirstOrDefault(s => s == elementName) != null || proj == null) continue;
      
      var type = proj.ProjectionType;
      IEnumerable<XElement> elements = null;
      // List elements and Options are expanded to their children, each written as its own block;
      // any other element is its own single leaf.
      if (type.IsListType || elementName == "Options") elements = element.Elements();
      else elements = new List<XElement>{ element };
      if (progress != null) progress(elementName, index++, maxIndex);
      foreach (XElement node in elements)
      {
        var writables = node.Attributes().Where(a => a.Annotations<AttributeProjectionData>().FirstOrDefault() != null).OrderBy(a => a.Annotations<AttributeProjectionData>().FirstOrDefault().RegisterIndex).ToArray();
        if (writables.Count() <= 0) continue;
        
        var proj_data = writables.Select(a => a.Annotations<AttributeProjectionData>().First()).ToArray();
        // GetRegisterValue turns each attribute's text into the integer that goes on the wire.
        var proj_values = writables.Select(a => a.Annotations<AttributeProjectionData>().First().ProjectionType.GetRegisterValue(a)).ToArray();
        int writeIndex = proj_data.First().RegisterIndex;
        
        Console.WriteLine("Sending {0} values starting at {1}:", proj_values.Length, writeIndex);
        Console.Write("\t");
        foreach (int v in proj_values)
          Console.Write("{0} ", v);
        Console.WriteLine();
        // A failed block write is only logged, and sending goes on with the next block.
        if (!Connection.WriteRegisters(writeIndex, proj_values))
          Console.WriteLine("Error sending values starting at {0}", writeIndex);
      }
    }
    Connection.WriteRegister(1, 0);

    // The flags are set even if some writes failed, since failures are only written to the
    // console.
    this.IsConfigurationBlank = false;
    this.IsConfigurationLoaded = true;
    this.IsDirty = false;
  }
  
  /// <summary>
  /// Replaces Configuration with a fresh copy of DefaultConfiguration, reads each leaf's registers
  /// as one block and overwrites only the attributes whose register differs from the default's
  /// encoding; the handlers are detached for the whole load, so none of it counts as an edit.
  /// </summary>
  public void LoadDataFromSlave(Action<string, int, int, Exception> progress = null)
  {
    Configuration.Changed -= Configuration_Changed;
    Configuration.Changing -= Configuration_Changing;
    
    // DefaultConfiguration must already be set by a FileName load, or this copy throws.
    Configuration = new XDocument(DefaultConfiguration);
    AddProjectionAnnotationsTo(Configuration);
    // Here the progress total includes Status, which is read like any other element.
    int index = 0, maxIndex = Configuration.Root.Elements().Count();

    foreach (XElement element in Configuration.Root.Elements())
    {
      string elementName = element.Name.LocalName;
      // The element type comes from Projection.ElementType, not from the annotation.
      var type = Projection.ElementType(ElementPathOf(element, Configuration));
      IEnumerable<XElement> elements = null;
      if (type.IsListType || elementName == "Options") elements = element.Elements();
      else elements = new List<XElement>{ element };
      if (progress != null) progress(elementName, index++, maxIndex, null);
      foreach (XElement node in elements)
      {
        var writables = node.Attributes().Where(a => a.Annotations<AttributeProjectionData>().FirstOrDefault() != null).OrderBy(a => a.Annotations<AttributeProjectionData>().FirstOrDefault().RegisterIndex).ToArray();
        if (writables.Count() <= 0) continue;
        
        var proj_data = writables.Select(a => a.Annotations<AttributeProjectionData>().First()).ToArray();
        // proj_values is a lazy query, so the two ToArray calls give separate arrays: values is
        // filled in by ReadRegisters, while orig_values keeps the default encodings to compare
        // against.
        var proj_values = writables.Select(a => a.Annotations<AttributeProjectionData>().First().ProjectionType.GetRegisterValue(a));
        int readIndex = proj_data.First().RegisterIndex;
        int[] values = proj_values.ToArray();
        int[] orig_values = proj_values.ToArray();
        
        Console.WriteLine("Reading {0} values at {1}", values.Length, readIndex);
        if (Connection.ReadRegisters(readIndex, ref values))
        {
          for (var i = 0; i < values.Length; ++i)
          {
            try
            {
              // An unchanged register leaves the default text as it is; with default 0 and
              // register 5, only that attribute is rewritten. An IndexOutOfRangeException from
              // decoding is reported through progress with the register number, and the loop goes
              // on.
              if (values[i] != orig_values[i])
                writables[i].Value = proj_data[i].ProjectionType.GetAttributeValue(values[i]);
            }
            catch (IndexOutOfRangeException e)
            {
              if (progress != null) progress(elementName, index++, maxIndex, new IndexOutOfRangeException("Error reading register "+(readIndex + i)+": "+e.Message));
            }
          }
        }
        else
        {
          // On a failed block read, the element keeps its default values.
          Console.WriteLine("Error reading values at {0}", readIndex);
        }
      }
    }

    // update calibration and validation tables here
    UpdateCalibrations();
    // Trims blank rows and rebuilds the wrapper collections from the newly read lists.
    UpdateValidations();
    UpdateTemperatureCalibrations();
    UpdateDomeTemperatureCalibrations();
    
    // AnalogInput1 keeps a single wrapper for the first analog input, so its density cache lasts
    // until the next load.
    AnalogInput1 = Configuration.Root.Element(vtns + "AnalogInputs").Elements(vtns + "AnalogInput").Select(e => new AnalogPort(this, e)).FirstOrDefault();
    
    this.IsConfigurationBlank = false;
    // The change lists are cleared because the document now matches the device.
    Changes.Clear();
    OriginalValues.Clear();

    this.IsConfigurationLoaded = true;
    this.IsDirty = false;
    
    // The handlers are attached again only after all reads, so the values read in are not treated
    // as edits.
    Configuration.Changed += Configuration_Changed;
    Configuration.Changing += Configuration_Changing;
  }
  
  /// <summary>
  /// Writes each recorded attribute change to its register one at a time; if any Calibration or
  /// Validation element changed, both lists are first padded to 20 rows and every row is queued, so
  /// the whole table is rewritten.
  /// </summary>
  public void SendChangesToSlave(Action<string, int, int> progress = null)
  {
    // With nothing recorded, it just clears IsDirty.
    if (Changes.Count == 0 && ElementChanges.Count == 0) { IsDirty = false; return; }
    try
    {
	  var added = new List<XElement>();
	  // see if there are any changes that need to add child elements to calibration/validation lists
	  if (ElementChanges.Count > 0)
	  {
		// Each list is padded only if some ElementChanges key starts with its name.
		string[] cvts = new []{ "Calibration", "Validation" };
		foreach (string key in cvts)
		{
		  Func<string, bool> check = k => k.StartsWith(key);
		  if (ElementChanges.Keys.FirstOrDefault(check) != null)
		  {
			XElement el = Configuration.Root.Element(vtns + key);
			// Rows are appended from the current count up to 20 with 1-based indexes: a list of 3
			// rows gets rows 4 to 20, all with zero values.
			for (int i = el.Elements().Count(); i < 20; ++i)
			{
			  XElement append = new XElement(vtns + key + "Value");
			  append.SetAttributeValue("Index", i + 1);
			  if (key == "Calibration")
			  {
				append.SetAttributeValue("Value", 0.0);
				append.SetAttributeValue("ADValue1", 0);
				append.SetAttributeValue("ADValue2", 0);
				append.SetAttributeValue("ADValue3", 0);
				append.SetAttributeValue("Frequency", 0.0);
			  }
			  else
			  {
				append.SetAttributeValue("Viscosity", 0.0);
				append.SetAttributeValue("MeasuredViscosity", 0.0);
			  }
			  append.SetAttributeValue("ProbeTemperature", 0.0);
			  el.Add(append);
			  added.Add(append);
			  // Appended rows are annotated at once, so their attributes have register indexes
			  // when the change list is sent.
			  AnnotateLeafElement(Configuration, append);
			}
			// Queues every attribute of every row except Index, including the padding rows.
			MergeAttributesIntoChangeList(el.Elements());
		  }
		}
	  }

      //generate required changes here
      int index = 0, maxIndex = Changes.Count;
      // Attributes with no projection annotation cannot be placed in a register and are skipped.
      foreach (XAttribute elAttribute in Changes.Values.ToList())
      {
        var projAttribute = elAttribute.Annotations<AttributeProjectionData>().FirstOrDefault();
        
        if (projAttribute == null) continue;
        
        var writeIndex = projAttribute.RegisterIndex;
        var val = projAttribute.ProjectionType.GetRegisterValue(elAttribute);
        Console.WriteLine("Writing {0}[{1}] to index {2}", elAttribute.Name.LocalName, val, writeIndex);
        if (progress != null) progress(elAttribute.Name.LocalName, index++, maxIndex);
        
        // A failed write is only logged; the attribute still counts as sent when the lists are
        // cleared below.
        if (!Connection.WriteRegister(writeIndex, val))
          Console.WriteLine("Error writing to index {0}", writeIndex);
      }
      
      // The padding rows are taken out again after sending, so the document keeps only its real
      // rows.
      foreach (XElement el in added)
      {
        el.Remove();
      }
    }
    catch (Exception e)
    {
      // Any exception writes its stack trace to a temp file, opens that file in Notepad and is
      // rethrown; the change lists are then kept, so the send can be tried again.
      string path = System.IO.Path.GetTempFileName();
      using (StreamWriter w = new StreamWriter(path))
      {
        w.WriteLine(e.StackTrace.ToString());
      }
      Process.Start("notepad.exe", path);
      throw;
    }

    Changes.Clear();
    OriginalValues.Clear();
    ElementChanges.Clear();
    IsDirty = false;
  }
  
  /// <summary>
  /// Walks the elements recursively and queues every attribute except Index into Changes under its
  /// mapping path; an element named Status, and everything below it, is skipped at any depth.
  /// </summary>
  protected void MergeAttributesIntoChangeList(IEnumerable<XElement> elements)
  {
    foreach (XElement element in elements)
    {
      var elementName = element.Name.LocalName;
      if (elementName == "Status") continue;

      if (element.Attributes().Count() > 0)
      {
        foreach (XAttribute attr in element.Attributes())
        {
          if (attr.Name == "Index") continue; // don't label calmat index elements as attributes that need to be written
          var key = PathOf(attr, Configuration);
          Changes[key] = attr;
        }
      }

      if (element.Elements().Count() > 0)
      {
        MergeAttributesIntoChangeList(element.Elements());
      }
    }
  }

  /// <summary>
  /// Builds one ProjectedAttribute for every annotated attribute, in register order within each
  /// leaf. The result is a lazy chain of queries that makes new wrappers each time it is
  /// enumerated, and it is null when there are no annotated attributes.
  /// </summary>
  public IEnumerable<ProjectedAttribute> CompleteAttributeList
  {
    get
    {
      IEnumerable<ProjectedAttribute> all = null;
      foreach (XElement element in Configuration.Root.Elements())
      {
        string elementName = element.Name.LocalName;
        var type = Projection.ElementType(ElementPathOf(element, Configuration));
        IEnumerable<XElement> elements = null;
        if (type.IsListType || elementName == "Options") elements = element.Elements();
        else elements = new List<XElement>{ element };
        foreach (XElement node in elements)
        {
          var writables =
              from attr in node.Attributes()
              where attr.Annotations<AttributeProjectionData>().FirstOrDefault() != null
              orderby attr.Annotations<AttributeProjectionData>().FirstOrDefault().RegisterIndex ascending
              select new ProjectedAttribute(attr, attr.Annotations<AttributeProjectionData>().FirstOrDefault());
          if (writables.Count() > 0) all = all == null ? writables : all.Concat(writables);
        }
      }
      return all;
    }
  }

  /// <summary>
  /// For each top-level element, tags the element with its mapping's lowest register index and tags
  /// its leaves' attributes with their indexes; a second call adds a second element annotation, but
  /// readers use the first.
  /// </summary>
  protected void AddProjectionAnnotationsTo(XDocument configuration)
  {
    foreach (XElement element in configuration.Root.Elements())
    {
      string elementName = element.Name.LocalName;
      var path = ElementPathOf(element, configuration);
      var mapping = Projection.ModbusMappings[elementName];
      var type = Projection.ElementType(path);
      
      IEnumerable<XElement> elements = null;
      if (type.IsListType || elementName == "Options") elements = element.Elements();
      else elements = new List<XElement>{ element };
      
      element.AddAnnotation(new ElementProjectionData{
        MappingPath = path,
        ProjectionType = type,
        RegisterIndex = mapping.Values.Min(),
        XmlPath = path,
        });

      foreach (XElement leafElement in elements)
      {
        AnnotateLeafElement(configuration, leafElement, mapping);
      }
    }
  }

	/// <summary>
	/// Tags each attribute of one leaf whose mapping path is in the mapping and which has no
	/// annotation yet, so repeated calls do not duplicate attribute tags; with no mapping given,
	/// the parent element's name selects one.
	/// </summary>
	protected void AnnotateLeafElement(XDocument configuration, XElement leafElement, Dictionary<string, int> mapping = null)
	{
		if (mapping == null) mapping = Projection.ModbusMappings[leafElement.Parent.Name.LocalName];
		string elementPath = ElementPathOf(leafElement, configuration);
		ModbusProjection.ConfigDataType elementType = Projection.ElementType(elementPath);
		foreach (XAttribute attr in leafElement.Attributes())
		{
			string attrPath = PathOf(attr, configuration);
			if (attr.Annotations<AttributeProjectionData>().Count() == 0 && mapping.ContainsKey(attrPath))
			{
				// The attribute's converter comes from Projection.AttributeType for this element
				// path and attribute name.
				ModbusProjection.ConfigDataTypeProperty attrType = Projection.AttributeType(ElementPathOf(leafElement, configuration), attr.Name.LocalName);
				var index = mapping[attrPath];
				attr.AddAnnotation(new AttributeProjectionData { MappingPath = attrPath, ProjectionType = attrType, RegisterIndex = index, XmlPath = ElementPathOf(attr, configuration) });
			}
		}
		// The leaf gets an element annotation only once; its RegisterIndex is the lowest index in
		// the whole mapping.
		if (leafElement.Annotations<ElementProjectionData>().Count() == 0)
			leafElement.AddAnnotation(new ElementProjectionData
				{
					MappingPath = elementPath,
					ProjectionType = elementType,
					RegisterIndex = mapping.Values.Min(),
					XmlPath = elementPath,
				});
	}
	
  // Given an attribute, reform its path as it appears in the Modbus mapping
	protected string PathOf(XAttribute attr, XDocument doc)
	{
		// An attribute on a top-level element, or on the root itself, becomes "Element_Attribute",
		// such as "Units_Temperature".
		if (attr.Parent.Parent == doc.Root || attr.Parent == doc.Root)
		{
			string elementName = attr.Parent.Name.LocalName;
			return elementName + "_" + attr.Name.LocalName;
		}
		
		string childName = attr.Parent.Name.LocalName;
		string parentName = attr.Parent.Parent.Name.LocalName;
		
		// make sure this is indexed...
		string indexName = Projection.IndexAttributeOf(parentName);
		// For an indexed parent, each child element must carry that index attribute, or this line
		// throws.
		string index = indexName == null ? "" : attr.Parent.Attribute(indexName).Value;
		
		return indexName != null
		 ? parentName + index + "_" + attr.Name.LocalName
		 : parentName + "_" + childName + "_" + attr.Name.LocalName;
	}

	protected string ElementPathOf(XAttribute attr, XDocument doc)
	{
		return ElementPathOf(attr.Parent, doc);
	}

	/// <summary>
	/// Gives "" for null or for the root itself, and otherwise the local names from just below the
	/// root down to the element joined with "/", for example "Calibration/CalibrationValue"; it
	/// never returns null.
	/// </summary>
	protected string ElementPathOf(XElement element, XDocument doc)
	{
		XElement root = doc.Root;
		XElement current = element;
		if (current == null || current == root) return "";

		string path = current.Name.LocalName;
		while (current.Parent != null && current.Parent != root)
		{
			current = current.Parent;
			path = current.Name.LocalName + "/" + path;
		}
		return path;
	}
	
  /// <summary>
  /// All attributes of the Units element; each attribute's name is a measurement name and its value
  /// is the unit.
  /// </summary>
  public IEnumerable<XAttribute> Units
  {
    get
    {
      return Configuration.Root.Element(vtns + "Units").Attributes();
    }
  }

  /// <summary>
  /// "Temp Comp Visc" uses the Viscosity unit, other names starting with "Temp" use the Temperature
  /// unit, and Frequency is always "Hz". A name with no Units attribute gives "(unknown)", which
  /// FromcPxg and TocPxg reject with an exception.
  /// </summary>
  public string UnitsFor(string parameter)
  {
    if (parameter == "Temp Comp Visc")
      parameter = "Viscosity";
    else if (parameter.StartsWith("Temp"))
      parameter = "Temperature";
	else if (parameter == "Frequency")
	  return "Hz";
    return this.Units.Where(u => u.Name == parameter).Select(u => u.Value).FirstOrDefault() ?? "(unknown)";
  }

	/// <summary>
	/// Multiplies by 5/9 after subtracting 32 and rounds to three places away from zero: 98.6
	/// becomes 37.000.
	/// </summary>
	internal static decimal ToCentigrade(decimal f)
	{
		return decimal.Round(0.5555555555555555555555555556m*(f - new decimal(32.0)), 3, MidpointRounding.AwayFromZero);
	}

  /// <summary>
  /// Exact inverse of ToCentigrade up to rounding: 37 becomes 98.600.
  /// </summary>
  internal static decimal ToFahrenheit(decimal c)
	{
		return decimal.Round(new decimal(1.8)*c + new decimal(32.0), 3, MidpointRounding.AwayFromZero);
	}

  /// <summary>
  /// Converts a stored cPxg/cm3 value for display, dividing by density once for cP and mPas and
  /// twice for cSt: 9 at density 0.9 gives 10 cP or about 11.111 cSt. A density of zero throws
  /// DivideByZeroException.
  /// </summary>
  internal static decimal FromcPxg(decimal viscosity, string unit, decimal DensityForConversion)
  {
    switch (unit)
    {
      case "cPxg/cm3":
        return viscosity;
      case "cP":
        return viscosity / DensityForConversion;
      case "cSt":
        return viscosity / DensityForConversion / DensityForConversion;
      case "mPas":
        return viscosity / DensityForConversion;
      default:
        throw new InvalidDataException(string.Format("Units '{0}' not recognized", unit));
    }
  }

  /// <summary>
  /// Inverse of FromcPxg: 10 cP at density 0.9 is stored as 9.
  /// </summary>
  internal static decimal TocPxg(decimal viscosity, string unit, decimal DensityForConversion)
  {
    switch (unit)
    {
      case "cPxg/cm3":
        return viscosity;
      case "cP":
        return viscosity * DensityForConversion;
      case "cSt":
        return viscosity * DensityForConversion * DensityForConversion;
      case "mPas":
        return viscosity * DensityForConversion;
      default:
        throw new InvalidDataException(string.Format("Units '{0}' not recognized", unit));
    }
  }

  /// <summary>
  /// Each enumeration makes new wrappers over the live DisplayLine elements.
  /// </summary>
  public IEnumerable<DisplayLine> DisplayLines
	{
		get { return Configuration.Root.Element(vtns + "DisplayConfiguration").Elements(vtns + "DisplayLine")
				.Select(e => new DisplayLine(e)); }
	}
	
  public IEnumerable<Alarm> Alarms
  {
    // Each alarm's measurement name is looked up in the MeasurementEnum table using the alarm's
    // integer Index.
    get { return Configuration.Root.Element(vtns + "Alarms").Elements(vtns + "Alarm")
          .Select(e => new Alarm(this, e, Projection.EnumeratedTypes["MeasurementEnum"][(int)e.Attribute("Index")])); }
  }
		
	/// <summary>
	/// A new wrapper on each access; it shares the live Options element, so edits land in
	/// Configuration directly.
	/// </summary>
	public MiscOptions Options
	{
		get
		{
			return new MiscOptions(Configuration.Root.Element(vtns + "Options"));
		}
	}

	public ManualDensityOptions DensityOptions
	{
	  get { return new ManualDensityOptions(Configuration.Root.Element(vtns + "Options").Element(vtns + "ManualDensity")); }
	}
		
	public TemperatureCompensation TemperatureCompensationOptions
	{
	  get { return new TemperatureCompensation(this, Configuration.Root.Element(vtns + "Options").Element(vtns + "TemperatureCompensation")); }
	}

  /// <summary>
  /// Loads the file, then queues every attribute and both lists as changes and adds register
  /// annotations, so the next SendChangesToSlave writes the whole file to the device. Attributes
  /// that get no annotation are skipped when sending.
  /// </summary>
  public void LoadFromFile(string name)
  {
	FileName = name;
    MergeAttributesIntoChangeList(Configuration.Root.Elements());
    ElementChanges["Calibration"] = Configuration.Root.Element(vtns + "Calibration");
    ElementChanges["Validation"] = Configuration.Root.Element(vtns + "Validation");
    AddProjectionAnnotationsTo(Configuration);
    IsDirty = true;
  }
  
  /// <summary>
  /// Writes 1 or 0 straight to the EnableCalibration register of the first three
  /// CurrentLoopCalibration children without changing the XML. Exceptions are swallowed, and
  /// TrackChanges is left true afterwards whatever it was before.
  /// </summary>
  public void SetCurrentLoopCalibrationEnabled(bool enabled)
  {
    this.TrackChanges = false;
    try
    {
      for (var i = 0; i < 3; ++i)
      {
        if (Connection.IsOpen)
        {
          XElement currentLoopElement = Configuration.Root.Element(vtns + "CurrentLoopCalibration").Elements().ToArray()[i];
          XAttribute xa = currentLoopElement.Attribute("EnableCalibration");
          ProjectionData ap = xa.Annotations<AttributeProjectionData>().FirstOrDefault();
          if (ap != null)
          {
            var writeIndex = ap.RegisterIndex;
            int val = enabled ? 1 : 0;
            Console.WriteLine("Writing {0} to CurrentLoop{1}EnableCalibration", val, i);
            if (!Connection.WriteRegister(writeIndex, val))
              Console.WriteLine("Error writing to index {0}", writeIndex);
          }
        }
      }
    }
    catch (Exception) {}
    finally
    {
      this.TrackChanges = true;
    }
  }

  /// <summary>
  /// Drops calibration rows whose Value is zero, keeping one placeholder if all are zero, then
  /// wraps the rest in a new collection.
  /// </summary>
  protected void UpdateCalibrations()
  {
    var calibrations = new ObservableCollection<Calibration>();
    
    TrimEmptyValCalElements(Configuration.Root.Element(vtns + "Calibration").Elements(vtns + "CalibrationValue"), "Value");
    foreach (XElement cal in Configuration.Root.Element(vtns + "Calibration").Elements(vtns + "CalibrationValue"))
    {
      calibrations.Add(new Calibration(this, cal));
    }
    
    this.Calibrations = calibrations;
  }

  protected void UpdateValidations()
  {
    var validations = new ObservableCollection<Validation>();

    // Validation rows are judged blank by their Viscosity attribute.
    TrimEmptyValCalElements(Configuration.Root.Element(vtns + "Validation").Elements(vtns + "ValidationValue"), "Viscosity");
    foreach (XElement val in Configuration.Root.Element(vtns + "Validation").Elements(vtns + "ValidationValue"))
    {
      validations.Add(new Validation(this, val));
    }

    this.Validations = validations;
  }

  /// <summary>
  /// Temperature calibration rows are not trimmed; every TempCalibrationValue row is wrapped.
  /// </summary>
  protected void UpdateTemperatureCalibrations()
  {
    var temperatureCalibrations = new ObservableCollection<TemperatureCalibration>();

    foreach (XElement cal in Configuration.Root.Element(vtns + "TemperatureCalibration").Elements(vtns + "TempCalibrationValue"))
    {
      temperatureCalibrations.Add(new TemperatureCalibration(this, cal));
    }

    this.TemperatureCalibrations = temperatureCalibrations;
  }
  
  protected void UpdateDomeTemperatureCalibrations()
  {
    var temperatureCalibrations = new ObservableCollection<DomeTemperatureCalibration>();

    foreach (XElement cal in Configuration.Root.Element(vtns + "DomeTemperatureCalibration").Elements(vtns + "TempCalibrationValue"))
    {
      temperatureCalibrations.Add(new DomeTemperatureCalibration(this, cal));
    }

    this.DomeTemperatureCalibrations = temperatureCalibrations;
  }

  /// <summary>
  /// A row is blank when the named attribute parses to 0; the explicit float cast throws if that
  /// attribute is missing from any row.
  /// </summary>
  protected static void TrimEmptyValCalElements(IEnumerable<XElement> subElements, string attributeName)
  {
    // make sure the first zero-valued element has had its other valued attributes arranged just so
    var blanks = subElements.Where(node => (float)node.Attribute(attributeName) == 0.0).ToList();

    // When every row is blank, the first one is kept as a placeholder, so a list with rows is never
    // left empty. Otherwise all blank rows are dropped.
    XElement last = blanks.Count == subElements.Count() ? subElements.FirstOrDefault() : null;
    foreach (XElement node in blanks)
    {
	  if (node != last) node.Remove();
    }
	
	// The kept placeholder is reset: the named attribute becomes "0.0", Index becomes "1",
	// LotNumber stays, and every other attribute is removed. Three rows all at 0 become one row
	// with Index 1.
	if (last != null)
	{
      var attrs = last.Attributes().ToList();
      foreach (XAttribute attr in attrs)
      {
		if (attr.Name == attributeName) attr.Value = "0.0";
		else if (attr.Name == "Index") attr.Value = "1";
		else if (attr.Name != "LotNumber") attr.Remove();
      }
	}
  }

  /// <summary>
  /// Returns a copy holding only the Calibration and Validation elements, with comments and text
  /// nodes stripped; Configuration itself is not changed.
  /// </summary>
  public XDocument CalibrationValidationDocument
  {
    get
    {
      XDocument doc = new XDocument(Configuration);
      // ToList takes a snapshot first, so removing elements does not disturb the enumeration.
      foreach (XElement element in doc.Root.Elements().ToList())
      {
        if (element.Name.LocalName != "Validation" && element.Name.LocalName != "Calibration")
        {
          element.Remove();
        }
      }
      foreach (XNode node in doc.DescendantNodes().ToList())
      {
        if (node is XComment || node is XText)
          node.Remove();
      }

      return doc;
    }
  }

  /// <summary>
  /// Replaces the Calibration and Validation elements with copies from another document, renamed
  /// into this configuration's namespace; tracking is off for the swap, so it is not recorded as an
  /// edit.
  /// </summary>
  public void ImportCalibrationValidationDocument(XDocument calvalDocument)
  {
    if (calvalDocument.Root.Element(vtns + "Validation") == null || calvalDocument.Root.Element(vtns + "Calibration") == null)
      throw new ArgumentException("Missing Validation and/or Calibration information");

    var tc = this.TrackChanges;
    this.TrackChanges = false;
    
    foreach (XElement element in calvalDocument.Root.Elements())
    {
      if (element.Name.LocalName == "Validation" || element.Name.LocalName == "Calibration")
      {
        XElement parent = Configuration.Root.Element(vtns + element.Name.LocalName);
        XElement doc = new XElement(element);
        // The configuration must already have an element of the same name, or this throws; the
        // replacement is appended at the end of the root.
        parent.Remove();
        doc.Name = vtns + element.Name.LocalName;
        Configuration.Root.Add(doc);
      }
    }
    
    // All four collections are rebuilt, so rows that are now blank are trimmed from the imported
    // lists too.
    UpdateCalibrations();
    UpdateValidations();
    UpdateTemperatureCalibrations();
    UpdateDomeTemperatureCalibrations();

    this.TrackChanges = tc;
  }
  
  /// <summary>
  /// Set only by LoadDataFromSlave; it stays null until the first read from the device.
  /// </summary>
  public AnalogPort AnalogInput1 { get; private set; }
  
  /// <summary>
  /// Each enumeration makes new AnalogPort wrappers, each with its own density cache.
  /// </summary>
  public IEnumerable<AnalogPort> AnalogInputs
  {
    get { return Configuration.Root.Element(vtns + "AnalogInputs").Elements(vtns + "AnalogInput")
      .Select(e => new AnalogPort(this, e)); }
  }
  
  public IEnumerable<AnalogPort> AnalogOutputs
  {
    get { return Configuration.Root.Element(vtns + "AnalogOutputs").Elements(vtns + "AnalogOutput")
      .Select(e => new AnalogPort(this, e)); }
  }

  public IEnumerable<RelayOutput> Relays
  {
    get { return Configuration.Root.Element(vtns + "Relays").Elements(vtns + "Relay")
      .Select(e => new RelayOutput(this, e)); }
  }
	
	/// <summary>
	/// The explicit uint cast throws if SerialNumber is absent.
	/// </summary>
	public uint SerialNumber
	{
		get { return (uint)Configuration.Root.Element(vtns + "DeviceInfo").Attribute("SerialNumber"); }
		set { Configuration.Root.Element(vtns + "DeviceInfo").SetAttributeValue("SerialNumber", value); }
	}

	/// <summary>
	/// The time part is dropped in both directions.
	/// </summary>
	public DateTime CalibrationDate
	{
		get { return ((DateTime)Configuration.Root.Element(vtns + "DeviceInfo").Attribute("CalibrationDate")).Date; }
		set { Configuration.Root.Element(vtns + "DeviceInfo").SetAttributeValue("CalibrationDate", value.Date); }
	}

	/// <summary>
	/// Changes only the XML and never writes the device; tracking is off during the write and set
	/// true afterwards whatever it was before.
	/// </summary>
	public double ResonantFrequency
	{
	  get { return (double)Configuration.Root.Element(vtns + "DeviceInfo").Attribute("ResonantFrequency"); }
	  set
	  {
        this.TrackChanges = false;
        try
        {
          Configuration.Root.Element(vtns + "DeviceInfo").SetAttributeValue("ResonantFrequency", value);
        }
        finally
        {
          this.TrackChanges = true;
        }
	  }
	}

    /// <summary>
    /// When the connection is open, updates the attribute and then writes its encoded value to the
    /// mapped register; when closed, nothing changes, not even the XML. Exceptions are swallowed
    /// and TrackChanges is set true afterwards.
    /// </summary>
    public double ViscosityUnderMeasurement
    {
        get { return (double)Configuration.Root.Element(vtns + "DeviceInfo").Attribute("ViscosityUnderMeasurement"); }
        set
        {
            this.TrackChanges = false;
            try
            {
                if (Connection.IsOpen)
                {
                    Configuration.Root.Element(vtns + "DeviceInfo").SetAttributeValue("ViscosityUnderMeasurement", value);

                    XAttribute xa = Configuration.Root.Element(vtns + "DeviceInfo").Attribute("ViscosityUnderMeasurement");
                    AttributeProjectionData ap = xa.Annotations<AttributeProjectionData>().FirstOrDefault();
                    if (ap != null)
                    {
                        var writeIndex = ap.RegisterIndex;
                        // The value is read back from the attribute and encoded by its converter,
                        // so the register gets the same number the XML holds.
                        int val = ap.ProjectionType.GetRegisterValue(xa);
                        Console.WriteLine("Writing {0} to ViscosityUnderMeasurement", val);
                        if (!Connection.WriteRegister(writeIndex, val))
                            Console.WriteLine("Error writing to index {0}", writeIndex);
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                this.TrackChanges = true;
            }
        }
    }

    /// <summary>
    /// Same pattern as ViscosityUnderMeasurement: the XML and the register are written only while
    /// the connection is open.
    /// </summary>
    public double TemperatureUnderMeasurement
    {
        get { return (double)Configuration.Root.Element(vtns + "DeviceInfo").Attribute("TemperatureUnderMeasurement"); }
        set
        {
            this.TrackChanges = false;
            try
            {
                if (Connection.IsOpen)
                {
                    Configuration.Root.Element(vtns + "DeviceInfo").SetAttributeValue("TemperatureUnderMeasurement", value);

                    XAttribute xa = Configuration.Root.Element(vtns + "DeviceInfo").Attribute("TemperatureUnderMeasurement");
                    AttributeProjectionData ap = xa.Annotations<AttributeProjectionData>().FirstOrDefault();
                    if (ap != null)
                    {
                        var writeIndex = ap.RegisterIndex;
                        int val = ap.ProjectionType.GetRegisterValue(xa);
                        Console.WriteLine("Writing {0} to TemperatureUnderMeasurement", val);
                        if (!Connection.WriteRegister(writeIndex, val))
                            Console.WriteLine("Error writing to index {0}", writeIndex);
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                this.TrackChanges = true;
            }
        }
    }

    /// <summary>
    /// Same pattern, for the dome temperature reference used by dome temperature calibrations.
    /// </summary>
    public double DomeTemperatureUnderMeasurement
    {
        get { return (double)Configuration.Root.Element(vtns + "DeviceInfo").Attribute("DomeTemperatureUnderMeasurement"); }
        set
        {
            this.TrackChanges = false;
            try
            {
                if (Connection.IsOpen)
                {
                    Configuration.Root.Element(vtns + "DeviceInfo").SetAttributeValue("DomeTemperatureUnderMeasurement", value);

                    XAttribute xa = Configuration.Root.Element(vtns + "DeviceInfo").Attribute("DomeTemperatureUnderMeasurement");
                    AttributeProjectionData ap = xa.Annotations<AttributeProjectionData>().FirstOrDefault();
                    if (ap != null)
                    {
                        var writeIndex = ap.RegisterIndex;
                        int val = ap.ProjectionType.GetRegisterValue(xa);
                        Console.WriteLine("Writing {0} to DomeTemperatureUnderMeasurement", val);
                        if (!Connection.WriteRegister(writeIndex, val))
                            Console.WriteLine("Error writing to index {0}", writeIndex);
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                this.TrackChanges = true;
            }
        }
    }

    /// <summary>
    /// Same pattern: updated in the XML and written to its register only while the connection is
    /// open.
    /// </summary>
    public double FrequencySweepMaximum
    {
        get { return (double)Configuration.Root.Element(vtns + "DeviceInfo").Attribute("FrequencySweepMaximum"); }
        set
        {
            this.TrackChanges = false;
            try
            {
                if (Connection.IsOpen)
                {
                    Configuration.Root.Element(vtns + "DeviceInfo").SetAttributeValue("FrequencySweepMaximum", value);

                    XAttribute xa = Configuration.Root.Element(vtns + "DeviceInfo").Attribute("FrequencySweepMaximum");
                    AttributeProjectionData ap = xa.Annotations<AttributeProjectionData>().FirstOrDefault();
                    if (ap != null)
                    {
                        var writeIndex = ap.RegisterIndex;
                        int val = ap.ProjectionType.GetRegisterValue(xa);
                        Console.WriteLine("Writing {0} to FrequencySweepMaximum", val);
                        if (!Connection.WriteRegister(writeIndex, val))
                            Console.WriteLine("Error writing to index {0}", writeIndex);
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                this.TrackChanges = true;
            }
        }
    }

    /// <summary>
    /// Like ResonantFrequency, it changes only the XML; BeginSweep writes the phase register
    /// itself.
    /// </summary>
    public double ResonantPhase
    {
        get { return (double)Configuration.Root.Element(vtns + "DeviceInfo").Attribute("ResonantPhase"); }
        set
        {
            this.TrackChanges = false;
            try
            {
                Configuration.Root.Element(vtns + "DeviceInfo").SetAttributeValue("ResonantPhase", value);
            }
            finally
            {
                this.TrackChanges = true;
            }
        }
    }
	
	public DateTime ValidationDate
	{
		get { return ((DateTime)Configuration.Root.Element(vtns + "DeviceInfo").Attribute("ValidationDate")).Date; }
		set { Configuration.Root.Element(vtns + "DeviceInfo").SetAttributeValue("ValidationDate", value.Date); }
	}

	/// <summary>
	/// The first child of CurrentLoopCalibration, by position; when the connection is open, the
	/// attribute is updated with tracking off and then its encoded value is written to the mapped
	/// register.
	/// </summary>
	public uint CurrentLoop1Null
	{
		get { return (uint)Configuration.Root.Element(vtns + "CurrentLoopCalibration").Elements().ToArray()[0].Attribute("RawNullValue"); }
		set
		{
		  this.TrackChanges = false;
      try
      {
        if (Connection.IsOpen)
        {
          XElement currentLoopElement = Configuration.Root.Element(vtns + "CurrentLoopCalibration").Elements().ToArray()[0];
          XAttribute xa = currentLoopElement.Attribute("RawNullValue");
          AttributeProjectionData ap = xa.Annotations<AttributeProjectionData>().FirstOrDefault();
          xa.SetValue(value);
          if (ap != null)
          {
            var writeIndex = ap.RegisterIndex;
            int val = ap.ProjectionType.GetRegisterValue(xa);
            Console.WriteLine("Writing {0} to CurrentLoop1RawNullValue", val);
            if (!Connection.WriteRegister(writeIndex, val))
              Console.WriteLine("Error writing to index {0}", writeIndex);
          }
        }
      }
      catch (Exception) {}
      finally
      {
        this.TrackChanges = true;
      }
		}
	}

	/// <summary>
	/// Same pattern on the first loop's RawSpanValue.
	/// </summary>
	public uint CurrentLoop1Span
	{
		get { return (uint)Configuration.Root.Element(vtns + "CurrentLoopCalibration").Elements().ToArray()[0].Attribute("RawSpanValue"); }
		set
		{
          this.TrackChanges = false;
          try
          {
            if (Connection.IsOpen)
            {
              XElement currentLoopElement = Configuration.Root.Element(vtns + "CurrentLoopCalibration").Elements().ToArray()[0];
              XAttribute xa = currentLoopElement.Attribute("RawSpanValue");
              AttributeProjectionData ap = xa.Annotations<AttributeProjectionData>().FirstOrDefault();
              xa.SetValue(value);
              if (ap != null)
              {
                var writeIndex = ap.RegisterIndex;
                int val = ap.ProjectionType.GetRegisterValue(xa);
                Console.WriteLine("Writing {0} to CurrentLoop1RawSpanValue", val);
                if (!Connection.WriteRegister(writeIndex, val))
                  Console.WriteLine("Error writing to index {0}", writeIndex);
              }
            }
          }
          catch (Exception) {}
          finally
          {
              this.TrackChanges = true;
          }
		}
	}

	/// <summary>
	/// Second child by position; same write-through as CurrentLoop1Null.
	/// </summary>
	public uint CurrentLoop2Null
	{
		get { return (uint)Configuration.Root.Element(vtns + "CurrentLoopCalibration").Elements().ToArray()[1].Attribute("RawNullValue"); }
		set
		{
          this.TrackChanges = false;
          try
          {
            if (Connection.IsOpen)
            {
              XElement currentLoopElement = Configuration.Root.Element(vtns + "CurrentLoopCalibration").Elements().ToArray()[1];
              XAttribute xa = currentLoopElement.Attribute("RawNullValue");
              AttributeProjectionData ap = xa.Annotations<AttributeProjectionData>().FirstOrDefault();
              xa.SetValue(value);
              if (ap != null)
              {
                var writeIndex = ap.RegisterIndex;
                int val = ap.ProjectionType.GetRegisterValue(xa);
                Console.WriteLine("Writing {0} to CurrentLoop2RawNullValue", val);
                if (!Connection.WriteRegister(writeIndex, val))
                  Console.WriteLine("Error writing to index {0}", writeIndex);
              }
            }
          }
          catch (Exception) {}
          finally
          {
              this.TrackChanges = true;
          }
		}
	}

	/// <summary>
	/// Second child's RawSpanValue, with the same write-through.
	/// </summary>
	public uint CurrentLoop2Span
	{
		get { return (uint)Configuration.Root.Element(vtns + "CurrentLoopCalibration").Elements().ToArray()[1].Attribute("RawSpanValue"); }
		set
		{
          this.TrackChanges = false;
          try
          {
            if (Connection.IsOpen)
            {
              XElement currentLoopElement = Configuration.Root.Element(vtns + "CurrentLoopCalibration").Elements().ToArray()[1];
              XAttribute xa = currentLoopElement.Attribute("RawSpanValue");
              AttributeProjectionData ap = xa.Annotations<AttributeProjectionData>().FirstOrDefault();
              xa.SetValue(value);
              if (ap != null)
              {
                var writeIndex = ap.RegisterIndex;
                int val = ap.ProjectionType.GetRegisterValue(xa);
                Console.WriteLine("Writing {0} to CurrentLoop2RawSpanValue", val);
                if (!Connection.WriteRegister(writeIndex, val))
                  Console.WriteLine("Error writing to index {0}", writeIndex);
              }
            }
          }
          catch (Exception) {}
          finally
          {
              this.TrackChanges = true;
          }
		}
	}

	/// <summary>
	/// Third child by position; unlike the others, this setter logs to the console when an
	/// exception is caught.
	/// </summary>
	public uint CurrentLoop3Null
	{
		get { return (uint)Configuration.Root.Element(vtns + "CurrentLoopCalibration").Elements().ToArray()[2].Attribute("RawNullValue"); }
		set
		{
          this.TrackChanges = false;
          try
          {
            if (Connection.IsOpen)
            {
              XElement currentLoopElement = Configuration.Root.Element(vtns + "CurrentLoopCalibration").Elements().ToArray()[2];
              XAttribute xa = currentLoopElement.Attribute("RawNullValue");
              AttributeProjectionData ap = xa.Annotations<AttributeProjectionData>().FirstOrDefault();
              xa.SetValue(value);
              if (ap != null)
              {
                var writeIndex = ap.RegisterIndex;
                int val = ap.ProjectionType.GetRegisterValue(xa);
                Console.WriteLine("Writing {0} to CurrentLoop3RawNullValue", val);
                if (!Connection.WriteRegister(writeIndex, val))
                  Console.WriteLine("Error writing to index {0}", writeIndex);
              }
            }
          }
          catch (Exception) 
          {
            Console.WriteLine("Exception writing to CurrentLoop3RawNullValue");
          }
          finally
          {
              this.TrackChanges = true;
          }
		}
	}

	/// <summary>
	/// Third child's RawSpanValue; exceptions are swallowed without a log.
	/// </summary>
	public uint CurrentLoop3Span
	{
        get { return (uint)Configuration.Root.Element(vtns + "CurrentLoopCalibration").Elements().ToArray()[2].Attribute("RawSpanValue"); }
        set
        {
            this.TrackChanges = false;
            try
            {
                if (Connection.IsOpen)
                {
                    XElement currentLoopElement = Configuration.Root.Element(vtns + "CurrentLoopCalibration").Elements().ToArray()[2];
                    XAttribute xa = currentLoopElement.Attribute("RawSpanValue");
                    AttributeProjectionData ap = xa.Annotations<AttributeProjectionData>().FirstOrDefault();
                    xa.SetValue(value);
                    if (ap != null)
                    {
                        var writeIndex = ap.RegisterIndex;
                        int val = ap.ProjectionType.GetRegisterValue(xa);
                        Console.WriteLine("Writing {0} to CurrentLoop3RawSpanValue", val);
                        if (!Connection.WriteRegister(writeIndex, val))
                            Console.WriteLine("Error writing to index {0}", writeIndex);
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                this.TrackChanges = true;
            }
        }
	}
	
	/// <summary>
	/// OutputValue of the first loop, written to the XML and the device only while the connection
	/// is open.
	/// </summary>
	public uint CurrentLoop1OutputValue
	{
		get { return (uint)Configuration.Root.Element(vtns + "CurrentLoopCalibration").Elements().ToArray()[0].Attribute("OutputValue"); }
		set
		{
          this.TrackChanges = false;
          try
          {
            if (Connection.IsOpen)
            {
              XElement currentLoopElement = Configuration.Root.Element(vtns + "CurrentLoopCalibration").Elements().ToArray()[0];
              XAttribute xa = currentLoopElement.Attribute("OutputValue");
              AttributeProjectionData ap = xa.Annotations<AttributeProjectionData>().FirstOrDefault();
              xa.SetValue(value);
              if (ap != null)
              {
                var writeIndex = ap.RegisterIndex;
                int val = ap.ProjectionType.GetRegisterValue(xa);
                Console.WriteLine("Writing {0} to CurrentLoop1OutputValue", val);
                if (!Connection.WriteRegister(writeIndex, val))
                  Console.WriteLine("Error writing to index {0}", writeIndex);
              }
            }
          }
          catch (Exception) { }
          finally
          {
              this.TrackChanges = true;
          }
		}
	}

	public uint CurrentLoop2OutputValue
	{
		get { return (uint)Configuration.Root.Element(vtns + "CurrentLoopCalibration").Elements().ToArray()[1].Attribute("OutputValue"); }
		set
		{
          this.TrackChanges = false;
          try
          {
            if (Connection.IsOpen)
            {
              XElement currentLoopElement = Configuration.Root.Element(vtns + "CurrentLoopCalibration").Elements().ToArray()[1];
              XAttribute xa = currentLoopElement.Attribute("OutputValue");
              AttributeProjectionData ap = xa.Annotations<AttributeProjectionData>().FirstOrDefault();
              xa.SetValue(value);
              if (ap != null)
              {
                var writeIndex = ap.RegisterIndex;
                int val = ap.ProjectionType.GetRegisterValue(xa);
                Console.WriteLine("Writing {0} to CurrentLoop2OutputValue", val);
                if (!Connection.WriteRegister(writeIndex, val))
                  Console.WriteLine("Error writing to index {0}", writeIndex);
              }
            }
          }
          catch (Exception) { }
          finally
          {
              this.TrackChanges = true;
          }
		}
	}

	public uint CurrentLoop3OutputValue
	{
		get { return (uint)Configuration.Root.Element(vtns + "CurrentLoopCalibration").Elements().ToArray()[2].Attribute("OutputValue"); }
		set
		{
          this.TrackChanges = false;
          try
          {
            if (Connection.IsOpen)
            {
              XElement currentLoopElement = Configuration.Root.Element(vtns + "CurrentLoopCalibration").Elements().ToArray()[2];
              XAttribute xa = currentLoopElement.Attribute("OutputValue");
              AttributeProjectionData ap = xa.Annotations<AttributeProjectionData>().FirstOrDefault();
              xa.SetValue(value);
              if (ap != null)
              {
                var writeIndex = ap.RegisterIndex;
                int val = ap.ProjectionType.GetRegisterValue(xa);
                Console.WriteLine("Writing {0} to CurrentLoop3OutputValue", val);
                if (!Connection.WriteRegister(writeIndex, val))
                  Console.WriteLine("Error writing to index {0}", writeIndex);
              }
            }
          }
          catch (Exception) { }
          finally
          {
              this.TrackChanges = true;
          }
		}
	}
	
	/// <summary>
	/// The Temperature attribute of Units, which must exist; TemperatureCompensation compares it
	/// with "F".
	/// </summary>
	public string TemperatureUnits
	{
		get
		{
		  return Configuration.Root.Element(vtns + "Units").Attribute("Temperature").Value;
		}
	}

	/// <summary>
	/// Namespace used for every element lookup in this class; elements in any other namespace are
	/// not found.
	/// </summary>
	public XNamespace vtns = "http://tempuri.org/VT700.xsd";
}
}
