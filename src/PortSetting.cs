/*
 * Keeps the chosen serial port name in setting.dat through BinaryFormatter. Save writes the
 * string, and Load reads it back into Port.PortName, with StringOnlyBinder refusing any type other
 * than string. GetByte splits an integer into the two bytes that the meter requests carry.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO.Ports;

namespace Configurator
{
    static class PortSetting
    {
        /// <summary>
        /// Reads the port name back from setting.dat in the working folder. On the first run the
        /// file is created empty, and no name is returned.
        /// </summary>
        public static  string Load()
        {
            BinaryFormatter binFormat = new BinaryFormatter();
            // With this binder, a file holding any other type makes Deserialize throw
            // SerializationException, which propagates out of Load.
            binFormat.Binder = new StringOnlyBinder();
            using (FileStream fs = new FileStream("setting.dat", FileMode.OpenOrCreate))
            {                
                    Port.PortName = fs.Length > 0 ? (string)binFormat.Deserialize(fs) : null;                
            }
            return Port.PortName;
        }
        public static void Save(string portName)
        {
            BinaryFormatter binFormat = new BinaryFormatter();            
            using (FileStream fs = new FileStream("setting.dat", FileMode.OpenOrCreate))
            {
                 binFormat.Serialize(fs, portName);
            }            
        }
    }

    sealed class StringOnlyBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Types are matched by full type name only; the assembly name is ignored.
            if (typeName == typeof(string).FullName)
                return typeof(string);
            throw new SerializationException("Недопустимый тип в файле настроек");
        }
    }
    
    public class GetByte
    {
        public byte LowByte { get; set; }
        public byte HighByte { get; set; }
        public GetByte(int _toByte)
        {             
            // 1234 gives HighByte 4 and LowByte 210 (0xD2); each byte cast keeps only the low 8
            // bits of its part.
            LowByte = (byte)(_toByte % 256);
            HighByte =(byte) (_toByte / 256);
        }
    }
    [Serializable]
    static class Port
    {
        public static string PortName { get; set; }
    }
    
    
    
}
