using System;
using System.Linq;
using System.ComponentModel;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace FFVI_Explore.Config
{
	/// <summary>
	/// Helper class for reading and writing config files.
	/// </summary>
	public static class ConfigFile
	{
		private const int ConfigVersion = 1;

		private const string RootElementName = "CyroRix.Config";
		private const string VersionAttributeName = "Version";
		private const string ParamElementName = "Param";
		private const string TypeAttributeName = "Type";
		private const string NameAttributeName = "Name";
		private const string ValueAttributeName = "Value";

		private const BindingFlags ConfigFormatBindingFlags = BindingFlags.Instance | BindingFlags.Public;

		/// <summary>
		/// Reads a config file with a specified path.
		/// </summary>
		/// <param name="path">Path to the file.</param>
		/// <returns>The config object, or a blank config instance if a file cannot be found.</returns>
		public static ConfigFormat ReadConfig<ConfigFormat>(string path) where ConfigFormat : class, IConfigFormat, new()
		{
			// The path is resolved against the entry executable's directory, not the working
			// directory, so the config always sits beside the program.
			string configFilenamePath = Path.GetDirectoryName(new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath) + "/" + path;

			ConfigFormat data = new ConfigFormat();
			if (File.Exists(configFilenamePath))
			{
				FileStream fs = null;
				XmlReader reader = null;
				try
				{
					// open the file and an XML reader
					fs = new FileStream(configFilenamePath, FileMode.Open, FileAccess.Read);
					XmlReaderSettings xmlReaderSettings = new XmlReaderSettings() { IgnoreWhitespace = true };
					reader = XmlReader.Create(fs, xmlReaderSettings);

					// validate file header
					int version = ValidateFile(reader);
					// A wrong root name, or no element at all, gives -1. This exception is not
					// caught here and reaches the caller.
					if (version == -1) throw new InvalidDataException("Invalid config file");
					// A missing Version attribute converts to 0, and any version other than 1
					// keeps the defaults from the new instance.
					if (version == 1)
					{
						// Only public instance properties can be set from the file, and ReadParam
						// matches against this array.
						PropertyInfo[] configProperties = data.GetType().GetProperties(ConfigFormatBindingFlags);
						while (reader.Read())
						{
							if (reader.NodeType == XmlNodeType.Element)
							{
								// for elements
								if (reader.Name == ParamElementName)
								{
									// found a parameter element, try to parse it out
									ReadParam(reader, data, configProperties);
								}
							}
						}
					}
				}
				catch (FileNotFoundException)
				{
					// The file can vanish between the Exists check and opening it, so that case is
					// treated like a missing file.
					return new ConfigFormat();
				}
				finally
				{
					// The reader is closed before the stream it reads from.
					if (reader != null) reader.Close();
					if (fs != null) fs.Close();
				}
			}

			return data;
		}

		/// <summary>
		/// Validates a config file's header data i.e. the name and version of the root element.
		/// </summary>
		/// <param name="reader">The reader to validate.</param>
		/// <returns>The version of the config file if valid, -1 if invalid.</returns>
		private static int ValidateFile(XmlReader reader)
		{
			// This returns at the first element, so only the root is checked, and the caller's
			// loop continues from there.
			while (reader.Read())
			{
				switch (reader.NodeType)
				{
					case XmlNodeType.Element:
						// first element reached - should be root
						if (reader.Name != RootElementName) return -1;
						return Convert.ToInt32(reader.GetAttribute(VersionAttributeName));

					// ignore
					case XmlNodeType.Comment:
					case XmlNodeType.Whitespace:
					case XmlNodeType.XmlDeclaration:
						break;
				}
			}

			return -1;
		}

		/// <summary>
		/// Attempts to read and assign a parameter.
		/// </summary>
		/// <param name="reader">Reader to read data from.</param>
		/// <param name="objectWithProperty">Object that has known properties to set.</param>
		/// <param name="props">List of properties of the object.</param>
		private static void ReadParam(XmlReader reader, object objectWithProperty, IEnumerable<PropertyInfo> props)
		{
			// Any failure inside, including conversion errors, is swallowed. One bad param leaves
			// its property at the default while the others still load.
			try
			{
				// read params
				string name = reader.GetAttribute(NameAttributeName);
				string typeString = reader.GetAttribute(TypeAttributeName);
				string value = reader.GetAttribute(ValueAttributeName);
				if (String.IsNullOrWhiteSpace(name) || String.IsNullOrWhiteSpace(typeString)) return;

				// get type
				Type type = Type.GetType(typeString);
				if (type == null) return;

				// get property if known
				PropertyInfo property = props.SingleOrDefault(p => p.Name == name && p.PropertyType == type);
				if (property != null)
				{
					// known parameter. attempt to assign
					var converter = TypeDescriptor.GetConverter(type);
					// WriteConfig omits Value only on list elements. Scalars always get a Value,
					// which is empty when the property was null.
					if (value == null)
					{
						// no direct value, this must be a list. Use reflection to add each item
						var list = Activator.CreateInstance(type);
						var addMethod = type.GetMethod("Add");

						// set the list for the config class
						property.SetValue(objectWithProperty, list, null);

						// an empty list element has no children and no end element
						if (reader.IsEmptyElement) return;

						// Items are the nested Param elements, and the first end element is this
						// list's own closing tag.
						while (reader.Read())
						{
							if (reader.NodeType == XmlNodeType.Element && reader.Name == ParamElementName)
							{
								// list item read
								string itemType = reader.GetAttribute(TypeAttributeName);
								string itemValue = reader.GetAttribute(ValueAttributeName);
								// Items without a type or value are skipped. An item type that
								// cannot be resolved ends reading, keeping the items added so far.
								if (!String.IsNullOrWhiteSpace(itemType) && !String.IsNullOrWhiteSpace(itemValue))
								{
									// get the actual element type from the string
									Type elementType = Type.GetType(itemType);
									if (elementType == null) return;

									// convert the right value
									var elementConverter = TypeDescriptor.GetConverter(elementType);
									// ChangeType makes the boxed value the element type that Add
									// expects.
									object elementItem = Convert.ChangeType(elementConverter.ConvertFromString(itemValue), elementType);
									addMethod.Invoke(list, new object[] { elementItem });
								}
							}
							else if (reader.NodeType == XmlNodeType.EndElement) break;
						}
					}
					else
					{
						// convert param and assign via reflection
						property.SetValue(objectWithProperty, Convert.ChangeType(converter.ConvertFromString(value), type), null);
					}
				}
			}
			catch { }
		}

		/// <summary>
		/// Writes a config file based on a Config helper class.<br />
		/// The file is stored in the executable's directory.
		/// </summary>
		/// <typeparam name="T">A config ready object.</typeparam>
		/// <param name="path">Path to the file.</param>
		/// <param name="data">Data to store in the file.</param>
		/// <returns>True on success, false otherwise.</returns>
		public static bool WriteConfig<T>(string path, IConfigFormat data)
		{
			// exit if writing no data
			if (data == null) return false;

			// The location rule is the same as in ReadConfig. FileMode.Create truncates any
			// existing file.
			string configFilenamePath = Path.GetDirectoryName(new Uri(Assembly.GetEntryAssembly().GetName().CodeBase).LocalPath) + "/" + path;
			FileStream fs = null;
			XmlWriter writer = null;
			try
			{
				// open the file and an XML writer
				fs = new FileStream(configFilenamePath, FileMode.Create);
				XmlWriterSettings xmlWriterSettings = new XmlWriterSettings() { Indent = true, IndentChars = " " };
				writer = XmlWriter.Create(fs, xmlWriterSettings);

				// get object info
				PropertyInfo[] configProperties = data.GetType().GetProperties(ConfigFormatBindingFlags);

				// write file type
				writer.WriteStartDocument();

				writer.WriteStartElement(RootElementName);
				writer.WriteAttributeString(VersionAttributeName, ConfigVersion.ToString());

				// write each of the parameters
				foreach (var configProperty in configProperties)
				{
					var val = configProperty.GetValue(data, null);
					// Strings are IEnumerable of char, so they are excluded to keep them scalar.
					if (val is IEnumerable && !(val is string))
					{
						var arr = val as IEnumerable;

						writer.WriteStartElement(ParamElementName);
						writer.WriteAttributeString(TypeAttributeName, configProperty.PropertyType.ToString());
						writer.WriteAttributeString(NameAttributeName, configProperty.Name);

						// write placeholder tags with each item in the list as a line
						foreach (var item in arr)
						{
							var elementType = item.GetType();
							// Items get an empty Name because ReadParam reads only their Type and
							// Value.
							WriteProperty(writer, elementType.ToString(), "", item.ToString());
						}

						writer.WriteEndElement();
					}
					else
					{
						// Null is written as an empty Value so the element keeps the attribute and
						// is not read back as a list.
						WriteProperty(writer, configProperty.PropertyType.ToString(), configProperty.Name, val == null ? String.Empty : val.ToString());
					}
				}

				writer.WriteEndElement();

				writer.WriteEndDocument();
			}
			catch
			{
				return false;
			}
			finally
			{
				// Closing the writer first flushes its buffered XML into the stream before the
				// stream is closed.
				if (writer != null) writer.Close();
				if (fs != null) fs.Close();
			}

			return true;
		}

		/// <summary>
		/// Helper method to write a property.
		/// </summary>
		/// <param name="writer">XML Writer instance.</param>
		/// <param name="type">Type of the property.</param>
		/// <param name="name">Name of the property.</param>
		/// <param name="value">Value of the property.</param>
		private static void WriteProperty(XmlWriter writer, string type, string name, string value)
		{
			writer.WriteStartElement(ParamElementName);
			writer.WriteAttributeString(TypeAttributeName, type);
			writer.WriteAttributeString(NameAttributeName, name);
			writer.WriteAttributeString(ValueAttributeName, value);
			writer.WriteEndElement();
		}
	}

	/// <summary>
	/// Class representing config data from FFVI_Explore.
	/// </summary>
	internal class FFVIConfigFormat : IConfigFormat
	{
		/// <summary>
		/// Path to the input directory
		/// </summary>
		public string InputPath { get; set; }

		/// <summary>
		/// Path to the output directory
		/// </summary>
		public string OutputPath { get; set; }

		/// <summary>
		/// Path to the last opened file
		/// </summary>
		public string OpenFile { get; set; }

		/// <summary>
		/// True to include the archive name in the path when outputting extracted files
		/// </summary>
		public bool IncludeArchiveNameInPath { get; set; }

		/// <summary>
		/// Constructor - sets some default values.
		/// </summary>
		public FFVIConfigFormat()
		{
			// Only OutputPath gets a non-null default; the other strings stay null until loaded.
			OutputPath = string.Empty;
		}
	}
}
