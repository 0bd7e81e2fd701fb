using System.Collections.Generic;

namespace BRIRAVIK.Services.Services.Interfaces
{
    /// <summary>
    /// XML serialization of lists and objects, and XML read from a URL.
    /// </summary>
    public interface IXmlService
    {
        string GetXmlFromUrl(string url);
        T DeserializeXml<T>(string xml);
        string SerializeListXml<T>(List<T> listOfDbObjects);
        List<T> DeserializeListXml<T>(string xml);
        string SerializeXml<T>(T objects);
        List<T> ImportXml<T>(T typeOfObjects, bool allowMultiSelect = false);
        void ExportXml<T>(List<T> listOfDbObjects, string defaultFileName = "");
    }
}
