/*
 * Tests the client's user management against the StandInServer. Users and groups are created,
 * saved, read back, changed and deleted, group membership shows from both sides, and permissions
 * are granted per channel. Each server call runs on the fixture's UI thread through Ok, which
 * fails the test on any reported error. A second client logs in with a new user's password,
 * showing that saved credentials take effect.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Vms.Client;
using Vms.Common;
using VmsServer;
using Xunit;

namespace Vms.Tests
{
    public class UserManagementTests
    {
        /// <summary>
        /// Runs the call with Ui.RunAsync, asserts the response has no error and returns its value.
        /// Calls that are expected to fail use RunAsync directly so their error can be inspected.
        /// </summary>
        static T Ok<T>(ClientFixture f, Func<Task<UserManagementResponse<T>>> call)
        {
            var response = f.Ui.RunAsync(call);
            Assert.Equal(UserManagementErrorType.None, response.Error.Type);
            return response.Value;
        }

        [Fact]
        public void UsersAreCreatedChangedUsedAndDeleted()
        {
            using (var f = new VideoFixture())
            {
                var users = f.Client.GetUserManagement();
                // A fresh server knows only the admin user.
                Assert.Equal(new[] { StandInServer.AdminUser }, Ok(f, () => users.GetUserLinksAsync()).Select(u => u.Title));

                // Like every client call here, object properties are read and written only inside
                // Ui.Run.
                var user = f.Ui.Run(() => users.CreateUser());
                f.Ui.Run(() => { user.Title = "operator"; user.FullName = "Op One"; user.EMail = "op@example.org"; user.Password = "pw1"; user.Enabled = true; });
                Ok(f, () => user.SaveAsync());
                // After a save, Changed is false and the server has given the user a non-zero Id.
                Assert.False(f.Ui.Run(() => user.Changed));
                var id = f.Ui.Run(() => user.Id);
                Assert.NotEqual(0, id);

                var read = Ok(f, () => users.GetUserAsync(id));
                Assert.Equal(("operator", "Op One", "op@example.org", true), f.Ui.Run(() => (read.Title, read.FullName, read.EMail, read.Enabled)));
                f.Ui.Run(() => { read.FullName = "Op Two"; });
                Ok(f, () => read.SaveAsync());
                Assert.False(f.Ui.Run(() => read.Changed));
                // The change is checked through the list call as well as through GetUserAsync.
                Assert.Equal("Op Two", Ok(f, () => users.GetUsersAsync()).Single(u => u.Id == id).FullName);

                // A separate client logs in as the new user. The arrival of NotificationConnected
                // shows the saved password is accepted.
                using (var second = new ClientFixture())
                {
                    var connected = second.Collect<NotificationConnectedEventArgs>((c, h) => c.NotificationConnected += h);
                    second.Ui.Run(() =>
                    {
                        second.Client.Host = "127.0.0.1";
                        second.Client.Port = f.Server.Port;
                        second.Client.User = "operator";
                        second.Client.Password = "pw1";
                        second.Client.BeginConnect();
                    });
                    ClientFixture.Next(connected);
                }

                Ok(f, () => read.DeleteAsync());
                Assert.DoesNotContain(id, Ok(f, () => users.GetUsersAsync()).Select(u => u.Id));
                // After deletion, the lookup reports an Unknown error and no value.
                var missing = f.Ui.RunAsync(() => users.GetUserAsync(id));
                Assert.Equal(UserManagementErrorType.Unknown, missing.Error.Type);
                Assert.Null(missing.Value);
            }
        }

        [Fact]
        public void GroupsHoldMembersAndPermissions()
        {
            using (var f = new VideoFixture())
            {
                var users = f.Client.GetUserManagement();
                var group = f.Ui.Run(() => users.CreateUserGroup());
                f.Ui.Run(() => group.Title = "Guards");
                Ok(f, () => group.SaveAsync());
                Assert.False(f.Ui.Run(() => group.Changed));
                var groupId = f.Ui.Run(() => group.Id);
                f.Ui.Run(() => group.Title = "Night guards");
                Ok(f, () => group.SaveAsync());
                Assert.Equal("Night guards", Ok(f, () => users.GetUserGroupAsync(groupId)).Title);

                // Only the admin exists, and its Id is 1, as the member list below expects.
                var admin = Ok(f, () => users.GetUsersAsync()).Single();
                Ok(f, () => group.AddMemberAsync(admin));
                Assert.Equal(new[] { 1 }, Ok(f, () => group.GetMembersAsync()).Select(m => m.Id));
                // The group lists the admin as a member, and the admin lists the group among its
                // groups.
                Assert.Equal(new[] { groupId }, Ok(f, () => admin.GetUserGroupsAsync()).Select(g => g.Id));
                Ok(f, () => group.RemoveMemberAsync(admin));
                Assert.Empty(Ok(f, () => group.GetMembersAsync()));

                var channel = f.Ui.Run(() => f.Client.Channels[1]);
                // The group and the admin user go through the same permission steps through
                // IPermissible.
                foreach (IPermissible holder in new IPermissible[] { group, admin })
                {
                    Ok(f, () => holder.AddPermissionAsync(Permission.LiveVideo, channel));
                    Ok(f, () => holder.AddPermissionAsync(Permission.Ptz, channel));
                    // Permissions are sorted by name, so the comparison doesn't depend on the
                    // order the server returns them in.
                    Assert.Equal(new[] { Permission.LiveVideo, Permission.Ptz }, Ok(f, () => holder.GetPermissionsAsync(channel)).OrderBy(p => p.ToString()).ToArray());
                    Ok(f, () => holder.RemovePermissionAsync(Permission.LiveVideo, channel));
                    Assert.Equal(new[] { Permission.Ptz }, Ok(f, () => holder.GetPermissionsAsync(channel)).ToArray());
                    // Channel 2 was given nothing, so permissions stay tied to the channel they
                    // were granted for.
                    Assert.Empty(Ok(f, () => holder.GetPermissionsAsync(f.Client.Channels[2])));
                }

                Ok(f, () => group.DeleteAsync());
                // A deleted group is reported the same way as a deleted user.
                Assert.Equal(UserManagementErrorType.Unknown, f.Ui.RunAsync(() => users.GetUserGroupAsync(groupId)).Error.Type);
            }
        }
    }
}
