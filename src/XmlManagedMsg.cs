using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace XmlManagedMsg
{
    public class XMLEncoder
    {
        public static string encode(object message)
        {
            StringWriter writer = new StringWriter();
            new XmlSerializer(message.GetType()).Serialize(writer, message);
            return writer.ToString();
        }
    }

    public class XMLDecoder
    {
        /// <summary>
        /// Fills target's public fields from xml, an element of target's type. Malformed XML throws.
        /// </summary>
        public static void ReadXml(string xml, object target)
        {
            object read = new XmlSerializer(target.GetType()).Deserialize(new StringReader(xml));
            foreach (FieldInfo field in target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                field.SetValue(target, field.GetValue(read));
            }
        }
    }
}
