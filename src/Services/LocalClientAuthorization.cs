/*
 * Decides whether a bridge client that sent no token may still be served. The add-in has no way to
 * tell which process owns a loopback socket, so no such client is trusted: the token file is what
 * admits a client.
 */
using System.Net.Sockets;

namespace ZallaNor.ArcGISPro.Services;

internal static class LocalClientAuthorization
{
    public static bool IsTrustedClaudeClient(TcpClient client) => false;
}
