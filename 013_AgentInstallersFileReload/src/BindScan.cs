/*
 * Pairs two flags, Any and WithTls, as one immutable value.
 */
namespace Agent.Installers.FileReload
{
    public readonly record struct BindScan(bool Any, bool WithTls);
}
