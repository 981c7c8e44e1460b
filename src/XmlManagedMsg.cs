using System.IO;
using System.Reflection;
using System.Xml.Linq;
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
        /// Fills the public fields of target that xml, an element of target's type, holds; the others,
        /// lists among them, keep their values. Malformed XML throws.
        /// </summary>
        public static void ReadXml(string xml, object target)
        {
            XElement element = XElement.Parse(xml);
            object read = new XmlSerializer(target.GetType()).Deserialize(element.CreateReader());
            foreach (FieldInfo field in target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (element.Element(field.Name) != null)
                    field.SetValue(target, field.GetValue(read));
            }
        }
    }
}
