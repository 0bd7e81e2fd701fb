/*
 * Wraps a list of UpdateStation records and converts it to and from indented UTF-8 XML with
 * DataContractSerializer. UpdateStationManager saves its station list through ToXML and reads the
 * file back with FromXML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace NorraZo
{
	public class UpdateStationList : List<UpdateStation>
	{
		/// <summary>
		/// Known types handed to both serializers below; the field is public, static and not
		/// readonly, so any change to it affects later calls.
		/// </summary>
		public static List<Type> IncludeTypes = new List<Type>
							   {
								   typeof(UpdateStation)
							   };

		public UpdateStationList()
			: base()
		{ }

		public UpdateStationList(List<UpdateStation> list)
			: base(list)
		{ }

		public UpdateStationList(IEnumerable<UpdateStation> collection)
			: base(collection)
		{ }

		public string ToXML()
		{
			using (var memoryStream = new MemoryStream())
			{
				var serializer = new DataContractSerializer(GetType(), IncludeTypes);
				// CloseOutput = false leaves memoryStream open after the writer is closed, so it
				// can still be rewound and read back as text.
				using (var writer = XmlWriter.Create(memoryStream, new XmlWriterSettings { Indent = true, Encoding = Encoding.UTF8, CloseOutput = false }))
				{
					serializer.WriteObject(writer, this);
					// Closing flushes the buffered XML into memoryStream before the seek; without
					// it the reader could get incomplete output.
					writer.Close();
					memoryStream.Seek(0, SeekOrigin.Begin);
                    using (var streamReader = new StreamReader(memoryStream))
                    {
                        return streamReader.ReadToEnd();
                    }
				}
			}
		}

        public static UpdateStationList FromXML(string xml)
        {
            // Files saved under the UpdateService namespace are rewritten to NorraZo so they
            // still deserialize.
            xml = xml.Replace("xmlns=\"http://schemas.datacontract.org/2004/07/UpdateService\"", "xmlns=\"http://schemas.datacontract.org/2004/07/NorraZo\"");

			using (var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
			{
				// The type named here must match the one ToXML serializes, or the root element
				// name will not match when reading.
				var serializer = new DataContractSerializer(typeof(UpdateStationList), IncludeTypes);
				memoryStream.Seek(0, SeekOrigin.Begin);
				var item = (UpdateStationList)serializer.ReadObject(memoryStream);
				return item;
			}
        }
    }
}
