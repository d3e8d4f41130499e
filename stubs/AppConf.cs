// Stand-in for the obfuscator's string class, whose hidden strings are not part of this source:
// it answers a neutral placeholder built from the number and decodes nothing.
public static class AppConf
{
    public static string f(int number)
    {
        return $"[message {number}]";
    }
}
