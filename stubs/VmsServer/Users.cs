// Stand-in for the video-management server: its users and groups under /clientApi/users,
// /clientApi/userGroups and /clientApi/objects/list, kept in memory (see README.md).
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace VmsServer
{
    public partial class StandInServer
    {
        public const string NoSuchObject = "0x80000001";

        private readonly Dictionary<int, JObject> _users = new Dictionary<int, JObject>();
        private readonly Dictionary<int, JObject> _groups = new Dictionary<int, JObject>();
        private readonly Dictionary<int, HashSet<int>> _members = new Dictionary<int, HashSet<int>>();
        private readonly Dictionary<string, HashSet<string>> _permissions = new Dictionary<string, HashSet<string>>();
        private int _lastObjectId = 1;

        private void AddAdmin()
        {
            _users[1] = new JObject { ["Id"] = 1, ["Title"] = AdminUser, ["FullName"] = "Administrator", ["EMail"] = "", ["Enabled"] = true };
        }

        private static JObject Ok(JObject reply = null)
        {
            reply = reply ?? new JObject();
            reply["Error"] = "0x0";
            reply["ErrorText"] = "";
            return reply;
        }

        private static JObject Missing(string what) => new JObject { ["Error"] = NoSuchObject, ["ErrorText"] = $"No such {what}" };

        private partial bool RouteUsers(Request request, string[] parts, int id, TcpClient client, NetworkStream stream)
        {
            if (parts[0] != "clientApi" || parts.Length < 3)
                return WriteJson(stream, new JObject(), 404);
            int.TryParse(parts[2], out var objectId);
            var verb = string.Join("/", parts.Skip(3));
            lock (_users)
            {
                switch (parts[1])
                {
                    case "objects" when parts[2] == "list":
                        var full = request.Query["mode"] == "full";
                        var list = request.Query["type"] == "user"
                            ? _users.Values.Select(u => full ? new JObject(u.Properties()) : new JObject { ["Id"] = u["Id"], ["Title"] = u["Title"] })
                            : _groups.Values;
                        return WriteJson(stream, Ok(new JObject { ["List"] = new JArray(list) }));
                    case "users":
                        return WriteJson(stream, parts[2] == "add" ? AddUser(JObject.Parse(request.BodyText)) : User(request, objectId, verb));
                    case "userGroups":
                        return WriteJson(stream, parts[2] == "add" ? AddGroup(JObject.Parse(request.BodyText)) : Group(request, objectId, verb));
                }
            }
            if (parts[1] == "externalServices")
                return ExternalServices(request, parts, client, stream);
            return WriteJson(stream, new JObject(), 404);
        }

        private JObject AddUser(JObject body)
        {
            var id = ++_lastObjectId;
            _users[id] = new JObject { ["Id"] = id };
            SetUser(id, body);
            return Ok(new JObject { ["Id"] = id });
        }

        /// <summary>
        /// Takes title, fullName, eMail, enabled and encodedPassword (the Digest HA1 of realm
        /// CMSSystem); only an enabled user can log in.
        /// </summary>
        private void SetUser(int id, JObject body)
        {
            var user = _users[id];
            lock (_ha1ByUser)
            {
                var oldTitle = (string)user["Title"];
                var ha1 = oldTitle != null && _ha1ByUser.TryGetValue(oldTitle, out var old) ? old : null;
                if (oldTitle != null)
                    _ha1ByUser.Remove(oldTitle);
                user["Title"] = body["title"];
                user["FullName"] = body["fullName"];
                user["EMail"] = body["eMail"];
                user["Enabled"] = body["enabled"];
                ha1 = (string)body["encodedPassword"] ?? ha1;
                if (ha1 != null && (bool)user["Enabled"])
                    _ha1ByUser[(string)user["Title"]] = ha1;
            }
        }

        private JObject User(Request request, int id, string verb)
        {
            if (!_users.TryGetValue(id, out var user))
                return Missing("user");
            switch (verb)
            {
                case "get":
                    return Ok(new JObject { ["Object"] = user });
                case "update":
                    SetUser(id, JObject.Parse(request.BodyText));
                    return Ok();
                case "delete":
                    _users.Remove(id);
                    lock (_ha1ByUser)
                        _ha1ByUser.Remove((string)user["Title"]);
                    foreach (var members in _members.Values)
                        members.Remove(id);
                    return Ok();
                case "groups/list":
                    return Ok(new JObject { ["List"] = new JArray(_members.Where(m => m.Value.Contains(id)).Select(m => m.Key)) });
            }
            return Permissions(request, id, verb);
        }

        private JObject AddGroup(JObject body)
        {
            var id = ++_lastObjectId;
            _groups[id] = new JObject { ["Id"] = id, ["Title"] = body["title"] };
            _members[id] = new HashSet<int>();
            return Ok(new JObject { ["Id"] = id });
        }

        private JObject Group(Request request, int id, string verb)
        {
            if (!_groups.TryGetValue(id, out var group))
                return Missing("user group");
            switch (verb)
            {
                case "get":
                    return Ok(new JObject { ["Object"] = group });
                case "update":
                    group["Title"] = JObject.Parse(request.BodyText)["title"];
                    return Ok();
                case "delete":
                    _groups.Remove(id);
                    _members.Remove(id);
                    return Ok();
                case "members/list":
                    return Ok(new JObject { ["List"] = new JArray(_members[id]) });
                case "members/add":
                case "members/remove":
                    var member = int.Parse(request.Query["id"]);
                    if (!_users.ContainsKey(member) && !_groups.ContainsKey(member))
                        return Missing("member");
                    if (verb == "members/add")
                        _members[id].Add(member);
                    else
                        _members[id].Remove(member);
                    return Ok();
            }
            return Permissions(request, id, verb);
        }

        /// <summary>
        /// A user's or group's permissions on one channel (the id of the query or the body).
        /// </summary>
        private JObject Permissions(Request request, int id, string verb)
        {
            switch (verb)
            {
                case "permissions/list":
                    return Ok(new JObject { ["List"] = new JArray(PermissionsOf(id, int.Parse(request.Query["id"]))) });
                case "permissions/update":
                    var body = JObject.Parse(request.BodyText);
                    var permissions = PermissionsOf(id, (int)body["id"]);
                    foreach (var added in body["addPermissions"] ?? new JArray())
                        permissions.Add((string)added);
                    foreach (var removed in body["removePermissions"] ?? new JArray())
                        permissions.Remove((string)removed);
                    return Ok();
            }
            return Missing("request");
        }

        private HashSet<string> PermissionsOf(int id, int channelId)
        {
            var key = $"{id}/{channelId}";
            return _permissions.TryGetValue(key, out var set) ? set : _permissions[key] = new HashSet<string>();
        }
    }
}
