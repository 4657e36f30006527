// Stand-in for Plugin.Permissions: the phone's status of each permission is settable (granted
// unless set), each request is recorded in Requested, and the user answers a request for a
// permission not yet granted with RequestAnswer (granted unless set).
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions
{
    public static class CrossPermissions
    {
        public static Permissions Current { get; } = new Permissions();
    }

    public class Permissions
    {
        public ConcurrentDictionary<Permission, PermissionStatus> Statuses { get; } = new ConcurrentDictionary<Permission, PermissionStatus>();

        public PermissionStatus RequestAnswer { get; set; } = PermissionStatus.Granted;

        public bool ShowRationale { get; set; }

        public ConcurrentQueue<Permission> Requested { get; } = new ConcurrentQueue<Permission>();

        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission) => Task.FromResult(Status(permission));

        /// <summary>
        /// This gives ShowRationale for every permission, while the plugin asks the platform about
        /// the permission given.
        /// </summary>
        public Task<bool> ShouldShowRequestPermissionRationaleAsync(Permission permission) => Task.FromResult(ShowRationale);

        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            var results = new Dictionary<Permission, PermissionStatus>();
            foreach (var permission in permissions)
            {
                Requested.Enqueue(permission);
                if (Status(permission) != PermissionStatus.Granted)
                    Statuses[permission] = RequestAnswer;
                results[permission] = Status(permission);
            }
            return Task.FromResult(results);
        }

        PermissionStatus Status(Permission permission) => Statuses.GetValueOrDefault(permission, PermissionStatus.Granted);
    }
}

namespace Plugin.Permissions.Abstractions
{
    public enum Permission
    {
        Camera,
        LocationWhenInUse,
        Reminders
    }

    /// <summary>
    /// The plugin's enum also has Disabled and Restricted.
    /// </summary>
    public enum PermissionStatus
    {
        Unknown,
        Denied,
        Granted
    }
}
