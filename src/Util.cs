using System;
using System.Text;
using fastJSON;

public class Util
{
    public static T ToObject<T>(string json)
    {
        return JSON.ToObject<T>(json);
    }

    public static string ToString(object obj)
    {
        return JSON.ToJSON(obj);
    }

    public static byte[] ToBytes(object obj)
    {
        return Encoding.UTF8.GetBytes(ToString(obj));
    }

    /// <summary>The reversible text encoding of setting.txt.</summary>
    public static string Encode(string text)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    }

    public static string Decode(string text)
    {
        return Encoding.UTF8.GetString(Convert.FromBase64String(text));
    }
}

public class Commom
{
    public static void Debug(string text)
    {
        UnityEngine.Debug.Log(text);
    }
}
