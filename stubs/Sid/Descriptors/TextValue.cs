// Stand-in for the host framework's textual value (Obtanix.Sid.Descriptors).
using System.Globalization;

namespace Obtanix.Sid.Descriptors
{
    /// <summary>A scalar text, or a composite of element values.</summary>
    public class TextValue
    {
        public TextValue(string text)
        {
            Text = text;
        }

        public TextValue(TextValue[] elements)
        {
            Elements = elements;
        }

        /// <summary>Null for a composite.</summary>
        public string Text { get; }

        /// <summary>Null for a scalar.</summary>
        public TextValue[] Elements { get; }

        public TextValue this[int index]
        {
            get { return Elements[index]; }
        }

        public int AsInt()
        {
            return int.Parse(Text, CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            if (Elements == null)
            {
                return Text;
            }
            return "[" + string.Join(", ", (object[])Elements) + "]";
        }
    }
}
