// Stand-in for UnityEngine.TextAsset (see README).
namespace UnityEngine
{
    public class TextAsset : Object
    {
        string content;
        byte[] data;

        public TextAsset() : this("")
        {
        }

        public TextAsset(string text)
        {
            content = text ?? "";
            data = System.Text.Encoding.UTF8.GetBytes(content);
        }

        public TextAsset(byte[] bytes)
        {
            data = bytes ?? new byte[0];
            content = System.Text.Encoding.UTF8.GetString(data);
        }

        public string text
        {
            get { return content; }
        }

        public byte[] bytes
        {
            get { return (byte[])data.Clone(); }
        }

        public override string ToString()
        {
            return content;
        }
    }
}
