using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace Flashback.Infrastructure.Media;

/// <summary>The process at the other end of a connected pipe, as the operating system reports it.</summary>
internal static class CaptureWorkerPipeIdentity
{
    public static int GetClientProcessId(NamedPipeServerStream server) =>
        OperatingSystem.IsWindows()
            ? Check(GetNamedPipeClientProcessId(server.SafePipeHandle.DangerousGetHandle(), out uint id), id)
            : ReadPeerProcessId(server);

    public static int GetServerProcessId(NamedPipeClientStream client) =>
        OperatingSystem.IsWindows()
            ? Check(GetNamedPipeServerProcessId(client.SafePipeHandle.DangerousGetHandle(), out uint id), id)
            : ReadPeerProcessId(client);

    private static int Check(bool succeeded, uint processId) =>
        succeeded ? (int)processId : throw new IOException("The pipe peer could not be identified.", new System.ComponentModel.Win32Exception());

    /// <summary>Elsewhere the pipe is a Unix socket, whose peer credentials name the process.</summary>
    private static int ReadPeerProcessId(PipeStream pipe)
    {
        const int SocketLevel = 1, PeerCredentials = 17;
        var credentials = new int[3];
        int length = 3 * sizeof(int);
        int descriptor = (int)pipe.SafePipeHandle.DangerousGetHandle();
        return getsockopt(descriptor, SocketLevel, PeerCredentials, credentials, ref length) == 0
            ? credentials[0]
            : throw new IOException("The pipe peer could not be identified.");
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(nint pipe, out uint clientProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(nint pipe, out uint serverProcessId);

    [DllImport("libc", SetLastError = true)]
    private static extern int getsockopt(int socket, int level, int name, [Out] int[] value, ref int length);
}
