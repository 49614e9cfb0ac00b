/*
 * Holds one variable's name, address and data type, and converts it to and from a line of the form
 * "address,name(type),0". ToString writes the address as eight hex digits and the type as its
 * number. Parse and TryParse split on commas and parentheses, so a name containing those
 * characters does not come back intact.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;

namespace BrabeLia.Scope.Common
{
    [global::System.Serializable]
    public class ScopeVariableInfo
    {
        public ScopeVariableInfo()
        {
            Name = string.Empty;
        }

        public override string ToString()
        {
            // For example, address 0x1F, name "x" and type value 2 give "0000001f,x(2),0".
            return string.Format("{0},{1}({2}),0", Convert.ToString(Address, 16).PadLeft(8, '0'), Name, DataType.ToString("d"));
        }

        public static ScopeVariableInfo Parse(string line)
        {
            ScopeVariableInfo ret = new ScopeVariableInfo();
            string[] list = line.Split(new char[] { ',', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
            ret.Address = Convert.ToInt32(list[0], 16);
            ret.Name = list[1].Trim();
            ret.DataType = (ScopeDataType)Enum.Parse(typeof(ScopeDataType), list[2]);
            return ret;
        }

        public static bool TryParse(string line, out ScopeVariableInfo info)
        {
            ScopeDataType dtype;
            int addr;
            string name;
            info = new ScopeVariableInfo();
            string[] list = line.Split(new char[] { ',', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
            // The trailing ",0" from ToString makes four fields, so a line without it fails here,
            // while Parse, which reads only the first three, accepts it.
            if (list.Length != 4)
                return false;
            if (!int.TryParse(list[0], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out addr))
                return false;
            name = list[1].Trim();
            // Enum.TryParse also accepts the numeric form that ToString writes.
            if (!Enum.TryParse<ScopeDataType>(list[2], out dtype))
                return false;
            info.Address = addr;
            info.Name = name;
            info.DataType = dtype;
            return true;
        }

        #region プロパティ

        public string Name { get; set; }
        public int Address { get; set; }
        public ScopeDataType DataType { get; set; }

        #endregion
    }
}
