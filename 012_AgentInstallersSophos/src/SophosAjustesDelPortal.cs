using Agent.Installers.Sophos;

namespace Agent.Installers.Sophos;

// Los ajustes del portal del firewall: se leen antes de tocarlo y se le devuelven igual al apuntarlo al certificado.
// El administrador, el portal del usuario y el portal VPN van juntos, así que se leen y se devuelven los tres.
public sealed record SophosAjustesDelPortal(
    string PuertoDeAdmin,
    string PuertoDelPortalDeUsuario,
    string PuertoDelPortalVpn,
    string Certificado,
    string? ModoDeRedireccion,
    string? HostnamePersonalizado);
