using System.Net;

namespace Agent.Remote.WsMan;

public static class WsManCredential
{
    // Acepta "DOMINIO\usuario" o sólo "usuario".
    public static NetworkCredential Parse(string usuario, string password)
    {
        // Only the first backslash splits, so "A\b\c" gives domain "A" and user "b\c". Throws on a
        // null name.
        int separator = usuario.IndexOf('\\');
        if (separator >= 0)
            return new NetworkCredential(usuario[(separator + 1)..], password, usuario[..separator]);
        return new NetworkCredential(usuario, password);
    }
}
