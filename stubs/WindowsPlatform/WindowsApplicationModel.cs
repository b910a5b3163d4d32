// Stand-in for WinRT's Windows.ApplicationModel: the app package (Package, PackageId,
// PackageVersion) and its sign-in startup task. This process has no package identity, so
// Package.Current and StartupTask.GetAsync fail as Windows fails them for an unpackaged app.
namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        private Package()
        {
        }

        public static Package Current =>
            throw new InvalidOperationException("The process has no package identity.");

        public PackageId Id { get; } = new();
    }

    public sealed class PackageId
    {
        internal PackageId()
        {
        }

        public PackageVersion Version { get; }
    }

    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    public enum StartupTaskState
    {
        Disabled = 0,
        DisabledByUser = 1,
        Enabled = 2,
        DisabledByPolicy = 3,
        EnabledByPolicy = 4,
    }

    public sealed class StartupTask
    {
        private StartupTask()
        {
        }

        public StartupTaskState State { get; private set; }

        public static Task<StartupTask> GetAsync(string taskId) =>
            Task.FromException<StartupTask>(new InvalidOperationException("The process has no package identity."));

        public Task<StartupTaskState> RequestEnableAsync()
        {
            State = StartupTaskState.Enabled;
            return Task.FromResult(State);
        }

        public void Disable() => State = StartupTaskState.Disabled;
    }
}

namespace Windows.ApplicationModel.Core
{
    public static class CoreApplication
    {
    }
}
