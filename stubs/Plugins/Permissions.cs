// Stand-in for Plugin.Permissions: every permission is granted.
using System.Threading.Tasks;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission
    {
        Unknown,
        Camera,
        Storage
    }

    public enum PermissionStatus
    {
        Denied,
        Granted
    }

    public interface IPermissions
    {
        Task<PermissionStatus> RequestPermissionAsync<T>() where T : BasePermission, new();
        Task<bool> ShouldShowRequestPermissionRationaleAsync(Permission permission);
    }
}

namespace Plugin.Permissions
{
    public class BasePermission
    {
    }

    public class CameraPermission : BasePermission
    {
    }

    public class StoragePermission : BasePermission
    {
    }

    public static class CrossPermissions
    {
        static readonly IPermissions current = new PermissionsImplementation();

        public static IPermissions Current => current;
    }

    public class PermissionsImplementation : IPermissions
    {
        public Task<PermissionStatus> RequestPermissionAsync<T>() where T : BasePermission, new()
        {
            // Gives Granted at once without asking; the real plugin asks Android for the
            // permission, and the user can answer Denied.
            return Task.FromResult(PermissionStatus.Granted);
        }

        // granted at once, so no rationale is ever needed
        public Task<bool> ShouldShowRequestPermissionRationaleAsync(Permission permission)
        {
            return Task.FromResult(false);
        }
    }
}
