/*
 * Wraps one monitoring-platform server, identified by Id, Name and Ip, and turns
 * hand-control-panel and user-management operations into HTTP calls against its /clientApi paths.
 * Each user-management method gets an HttpClient for Location and builds a request with a relative
 * path and, for writes, a compact JSON body. It sends the request, and on a success status
 * deserializes the buffered body into a result type. Any non-success status becomes a result
 * object carrying the BadRequest error pair, not an exception. Beyond the properties, no state is
 * shared between calls, so the methods may be called in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using HttpApiNetWrapper.Functional;
using HttpApiNetWrapper.HttpApiObjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HttpApiNetWrapper
{
	/// <summary>
	/// 表示支持扩展功能（手控板、用户管理等）的监控平台服务器资源。
	/// </summary>
	internal class ServerImpl : IServerEx
	{
		/// <summary>
		/// Error code placed in every locally built failure result; it is used for any non-success
		/// status, so a 401, 404 or 500 from the server all look the same to the caller.
		/// </summary>
		private const string BadRequestError = "BadRequest";
		/// <summary>
		/// Human-readable text paired with BadRequestError in those local failure results.
		/// </summary>
		private const string BadRequestErrorText = "Bad Request";

		/// <summary>
		/// 获取该资源的 ID。
		/// </summary>
		/// <value>资源 ID。</value>
		public int Id { get; set; }

		/// <summary>
		/// 获取该资源的所有者的 ID。
		/// </summary>
		/// <value>该资源的所有者的 ID。</value>
		public Guid Owner { get; set; }

		/// <summary>
		/// 获取服务器的 IP 或域名。
		/// </summary>
		/// <value>服务器的 IP 或域名。</value>
		public string Ip { get; set; }

		/// <summary>
		/// 获取（可选的）服务器的 HTTPS IP 或域名。
		/// </summary>
		/// <value>服务器的 HTTPS IP 或域名。</value>
		public string HttpsIp { get; set; }

		/// <summary>
		/// 获取资源的名称。
		/// </summary>
		/// <value>资源的名称。</value>
		public string Name { get; set; }

		/// <summary>
		/// 获取服务器的位置。
		/// </summary>
		/// <value>服务器的位置。</value>
		public HttpApiLocation Location { get; set; }

		/// <summary>
		/// 获取用于发送到服务器的 HTTP 请求的 <see cref="HttpClient"/> 对象。
		/// </summary>
		/// <value>用于发送到服务器的 HTTP 请求的 <see cref="HttpClient"/> 对象。</value>
		public HttpClient HttpClient => Helpers.CreateHttpClientForServer(Location);

		/// <summary>
		/// 返回表示资源的字符串。
		/// </summary>
		/// <returns>描述资源ID、名称和IP/域名的字符串。</returns>
		public override string ToString() => $"{Id}:{Name}@{Ip}";

		/// <summary>
		/// 获取 <see cref="ServerDescriptor"/>，描述一个可能存在的服务器。
		/// </summary>
		/// <returns>描述服务器ID、名称和IP/域名的 <see cref="ServerDescriptor"/>。</returns>
		public ServerDescriptor GetDescriptor() => new ServerDescriptor(Id, Name, Ip);
		#region 通过手控板操作用户按钮
		/// <summary>
		/// 以异步操作通过手控板激活指定的用户按钮。
		/// </summary>
		/// <param name="buttonId">用户按钮ID。</param>
		/// <returns>描述异步操作的 <see cref="Task"/>。</returns>
		public async Task ActivateUserButtonAsync(int buttonId)
		{
			// This uses the HttpClient property, the shared client of this server's Location. The
			// task completes once the response headers arrive and throws on an error status; the
			// response is disposed so that its connection is free for the next request.
			using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, $"/userButton/{buttonId}/activate"))
			using (var response = await HttpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead))
			{
				// Unlike the user-management methods below, which fold a failed status into a
				// result object, this method reports failure only by throwing, and it returns
				// nothing on success.
				response.EnsureSuccessStatusCode();
			}
		}
		#endregion
		#region 用户管理
		/// <summary>
		/// 以异步操作新建用户。
		/// </summary>
		/// <param name="title">用户账号。</param>
		/// <param name="fullName">用户全名（用户描述）。</param>
		/// <param name="email">用户电子邮箱地址。</param>
		/// <param name="password">用户密码（明文）。</param>
		/// <param name="enabled">用户是否启用。被禁用的用户无法登录。</param>
		/// <returns>描述异步操作的任务。</returns>
		public async Task<UserManagementAddResult> AddUserAsync(string title, string fullName, string email, string password, bool enabled)
		{
			// Unlike ActivateUserButtonAsync, this path gets its client from HttpClientManager
			// rather than the HttpClient property; every user-management method below does the
			// same with the same second argument.
			HttpClient httpClient = HttpClientManager.GetHttpClientForServer(Location, false);
			// The path is relative, so it is resolved against the client's base address; the
			// request is disposed once the response has been read.
			using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, "/clientApi/users/add"))
			{
				// Only title, fullName, eMail and enabled are always sent; the key for email is
				// spelled "eMail", and null strings become JSON nulls.
				var json = new JObject(new JProperty("title", title), new JProperty("fullName", fullName), new JProperty("eMail", email), new JProperty("enabled", enabled));
				// With a null password, no encodedPassword key is added at all, so the plaintext
				// password never enters the body in either case.
				if (password != null)
				{
					// The hash covers title + ":CMSSystem:" + password, so the same password under
					// two different titles gives two different values. MD5 yields 16 bytes, which
					// BitConverter writes as 47 characters such as "0A-1B-…"; removing the dashes
					// and lowercasing leaves 32 lowercase hex characters.
					using (var hashProvider = MD5.Create())
						json.Add("encodedPassword", BitConverter.ToString(hashProvider.ComputeHash(Encoding.UTF8.GetBytes(title + ":CMSSystem:" + password))).Replace("-", "").ToLower());
				}
				// Formatting.None writes the object without whitespace, for example
				// {"title":"op1","fullName":"","eMail":"","enabled":true}, sent as UTF-8
				// application/json.
				message.Content = new StringContent(json.ToString(Formatting.None), Encoding.UTF8, "application/json");
				// ResponseContentRead makes the task finish only after the whole body is buffered,
				// so the later ReadAsStringAsync reads from memory; network failures surface here
				// as exceptions rather than as error results.
				using (var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseContentRead))
				{
					// Only a 2xx status leads to deserialization; the body of a failed response is
					// never read.
					if (response.IsSuccessStatusCode)
					{
						// The whole body is read as a string and parsed with a fresh
						// JsonSerializer using default settings; an empty body gives null rather
						// than a result object, and malformed JSON throws.
						using (var reader = new StringReader(await response.Content.ReadAsStringAsync()))
						using (var jreader = new JsonTextReader(reader))
							return new JsonSerializer().Deserialize<UserManagementAddResult>(jreader);
					}
					// Reached for every non-success status; the server's own error details are
					// discarded and replaced by the fixed BadRequest pair.
					return new UserManagementAddResult { Error = BadRequestError, ErrorText = BadRequestErrorText };
				}
			}
		}

		/// <summary>
		/// 以异步操作删除指定用户。
		/// </summary>
		/// <param name="id">用户的ID。</param>
		/// <returns>描述异步操作的任务。</returns>
		public async Task<UserManagementResult> DeleteUserAsync(int id)
		{
			// Same client choice as AddUserAsync; the id is put straight into the path, so a
			// negative or unknown id is sent as is and the server decides the outcome.
			HttpClient httpClient = HttpClientManager.GetHttpClientForServer(Location, false);
			// The delete is issued as a GET with no body; the two using clauses dispose the
			// request and response together once the result is built.
			using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, $"/clientApi/users/{id}/delete"))
			using (var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseContentRead))
			{
				// A 2xx status only means the call was accepted; the deserialized result may still
				// carry the server's own Error.
				if (response.IsSuccessStatusCode)
				{
					using (var reader = new StringReader(await response.Content.ReadAsStringAsync()))
					using (var jreader = new JsonTextReader(reader))
						return new JsonSerializer().Deserialize<UserManagementResult>(jreader);
				}
				// Non-success status mapped to the shared BadRequest pair, as in every method
				// here.
				return new UserManagementResult { Error = BadRequestError, ErrorText = BadRequestErrorText };
			}
		}

		/// <summary>
		/// 以异步操作更新指定用户的信息。
		/// </summary>
		/// <param name="id">用户的ID。</param>
		/// <param name="title">用户账号。</param>
		/// <param name="fullName">用户全名（用户描述）。</param>
		/// <param name="email">用户电子邮箱地址。</param>
		/// <param name="password">用户密码（明文）。设为 <see langword="null"/> 表示不修改。</param>
		/// <param name="enabled">用户是否启用。被禁用的用户无法登录。</param>
		/// <returns>描述异步操作的任务。</returns>
		public async Task<UserManagementResult> UpdateUserAsync(int id, string title, string fullName, string email, string password, bool enabled)
		{
			// Same request pattern as AddUserAsync, but POSTed to the per-id update path.
			HttpClient httpClient = HttpClientManager.GetHttpClientForServer(Location, false);
			using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, $"/clientApi/users/{id}/update"))
			{
				// All four fields are always sent, so passing null for fullName or email sends an
				// explicit JSON null rather than leaving the value out.
				var json = new JObject(new JProperty("title", title), new JProperty("fullName", fullName), new JProperty("eMail", email), new JProperty("enabled", enabled));
				// A null password leaves encodedPassword out of the body, which is how "keep the
				// current password" is expressed.
				if (password != null)
				{
					// The hash uses the title passed to this call, so a password sent together
					// with a new title is hashed with the new title.
					using (var hashProvider = MD5.Create())
						json.Add("encodedPassword", BitConverter.ToString(hashProvider.ComputeHash(Encoding.UTF8.GetBytes(title + ":CMSSystem:" + password))).Replace("-", "").ToLower());
				}
				// Compact UTF-8 JSON body, same shape as in AddUserAsync plus whatever key the
				// password step added.
				message.Content = new StringContent(json.ToString(Formatting.None), Encoding.UTF8, "application/json");
				// Buffers the whole response before continuing, so reading the body afterwards
				// does not wait on the network again.
				using (var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseContentRead))
				{
					if (response.IsSuccessStatusCode)
					{
						using (var reader = new StringReader(await response.Content.ReadAsStringAsync()))
						using (var jreader = new JsonTextReader(reader))
							return new JsonSerializer().Deserialize<UserManagementResult>(jreader);
					}
					// Failure result for any non-2xx status, for example a 404 on an unknown id.
					return new UserManagementResult { Error = BadRequestError, ErrorText = BadRequestErrorText };
				}
			}
		}

		/// <summary>
		/// 以异步操作获取指定用户的信息。
		/// </summary>
		/// <param name="id">用户的ID。</param>
		/// <returns>描述异步操作的任务，包含一个表示用户信息的 <see cref="User"/> 对象。</returns>
		public async Task<UserManagementObject<User>> GetUserAsync(int id)
		{
			// Reads a single user; no body is sent.
			HttpClient httpClient = HttpClientManager.GetHttpClientForServer(Location, false);
			using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, $"/clientApi/users/{id}/get"))
			using (var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseContentRead))
			{
				if (response.IsSuccessStatusCode)
				{
					using (var reader = new StringReader(await response.Content.ReadAsStringAsync()))
					using (var jreader = new JsonTextReader(reader))
						return new JsonSerializer().Deserialize<UserManagementObject<User>>(jreader);
				}
				// On failure the returned UserManagementObject carries only Error and ErrorText;
				// nothing else is set here.
				return new UserManagementObject<User> { Error = BadRequestError, ErrorText = BadRequestErrorText };
			}
		}

		/// <summary>
		/// 以异步操作获取指定用户所属用户组的ID列表。
		/// </summary>
		/// <param name="id">用户的ID。</param>
		/// <returns>描述异步操作的任务，包含一个 <see cref="UserManagementList{Int32}"/>，其中列出了用户所属用户组的ID。</returns>
		public async Task<UserManagementList<int>> GetUserGroupIdsOfUser(int id)
		{
			// Lists the ids of the groups one user belongs to.
			HttpClient httpClient = HttpClientManager.GetHttpClientForServer(Location, false);
			using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, $"/clientApi/users/{id}/groups/list"))
			using (var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseContentRead))
			{
				if (response.IsSuccessStatusCode)
				{
					using (var reader = new StringReader(await response.Content.ReadAsStringAsync()))
					using (var jreader = new JsonTextReader(reader))
						return new JsonSerializer().Deserialize<UserManagementList<int>>(jreader);
				}
				// Failure result with no ids set; callers should check Error before reading the
				// list.
				return new UserManagementList<int> { Error = BadRequestError, ErrorText = BadRequestErrorText };
			}
		}

		/// <summary>
		/// 以异步操作获取监控平台中所有用户的简要信息。
		/// </summary>
		/// <returns>描述异步操作的任务，包含一个 <see cref="UserManagementList{UserLink}"/>，其中列出了监控平台中所有用户的简要信息。</returns>
		public async Task<UserManagementList<UserLink>> GetUserLinksAsync()
		{
			// Same generic objects/list endpoint as GetUsersAsync and GetUserGroupsAsync, switched
			// by the type and mode query values.
			HttpClient httpClient = HttpClientManager.GetHttpClientForServer(Location, false);
			// mode=short selects the brief listing that is deserialized as UserLink items.
			using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, "/clientApi/objects/list?type=user&mode=short"))
			using (var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseContentRead))
			{
				if (response.IsSuccessStatusCode)
				{
					using (var reader = new StringReader(await response.Content.ReadAsStringAsync()))
					using (var jreader = new JsonTextReader(reader))
						return new JsonSerializer().Deserialize<UserManagementList<UserLink>>(jreader);
				}
				return new UserManagementList<UserLink> { Error = BadRequestError, ErrorText = BadRequestErrorText };
			}
		}

		/// <summary>
		/// 以异步操作获取监控平台中所有用户的所有信息。
		/// </summary>
		/// <returns>描述异步操作的任务，包含一个 <see cref="UserManagementList{User}"/>，其中列出了监控平台中所有用户的所有信息。</returns>
		public async Task<UserManagementList<User>> GetUsersAsync()
		{
			HttpClient httpClient = HttpClientManager.GetHttpClientForServer(Location, false);
			// mode=full selects the full listing deserialized as User items; the whole body is
			// buffered, so a large user list is held in memory as one string.
			using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, "/clientApi/objects/list?type=user&mode=full"))
			using (var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseContentRead))
			{
				if (response.IsSuccessStatusCode)
				{
					using (var reader = new StringReader(await response.Content.ReadAsStringAsync()))
					using (var jreader = new JsonTextReader(reader))
						return new JsonSerializer().Deserialize<UserManagementList<User>>(jreader);
				}
				return new UserManagementList<User> { Error = BadRequestError, ErrorText = BadRequestErrorText };
			}
		}

		/// <summary>
		/// 以异步操作新建用户组。
		/// </summary>
		/// <param name="title">用户组名称。</param>
		/// <returns>描述异步操作的任务。</returns>
		public async Task<UserManagementAddResult> AddUserGroupAsync(string title)
		{
			// Creating a group sends only its title.
			HttpClient httpClient = HttpClientManager.GetHttpClientForServer(Location, false);
			using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, "/clientApi/userGroups/add"))
			{
				// The body holds a single key, for example {"title":"Operators"}; a null title is
				// sent as JSON null.
				var json = new JObject(new JProperty("title", title));
				message.Content = new StringContent(json.ToString(Formatting.None), Encoding.UTF8, "application/json");
				using (var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseContentRead))
				{
					if (response.IsSuccessStatusCode)
					{
						using (var reader = new StringReader(await response.Content.ReadAsStringAsync()))
						using (var jreader = new JsonTextReader(reader))
							return new JsonSerializer().Deserialize<UserManagementAddResult>(jreader);
					}
					// Same fixed failure pair as AddUserAsync, with the same result type.
					return new UserManagementAddResult { Error = BadRequestError, ErrorText = BadRequestErrorText };
				}
			}
		}

		/// <summary>
		/// 以异步操作删除指定用户组。
		/// </summary>
		/// <param name="id">用户组的ID。</param>
		/// <returns>描述异步操作的任务。</returns>
		public async Task<UserManagementResult> DeleteUserGroupAsync(int id)
		{
			HttpClient httpClient = HttpClientManager.GetHttpClientForServer(Location, false);
			// Like DeleteUserAsync, a GET with the group id in the path and no body.
			using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, $"/clientApi/userGroups/{id}/delete"))
			using (var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseContentRead))
			{
				if (response.IsSuccessStatusCode)
				{
					using (var reader = new StringReader(await response.Content.ReadAsStringAsync()))
					using (var jreader = new JsonTextReader(reader))
						return new JsonSerializer().Deserialize<UserManagementResult>(jreader);
				}
				return new UserManagementResult { Error = BadRequestError, ErrorText = BadRequestErrorText };
			}
		}

		/// <summary>
		/// 以异步操作更新指定用户组的信息。
		/// </summary>
		/// <param name="id">用户组的ID。</param>
		/// <param name="title">用户组名称。</param>
		/// <returns>描述异步操作的任务。</returns>
		public async Task<UserManagementResult> UpdateUserGroupAsync(int id, string title)
		{
			HttpClient httpClient = HttpClientManager.GetHttpClientForServer(Location, false);
			// POST to the per-id update path; only the title can be changed through this method.
			using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, $"/clientApi/userGroups/{id}/update"))
			{
				// Same one-key body as AddUserGroupAsync.
				var json = new JObject(new JProperty("title", title));
				message.Content = new StringContent(json.ToString(Formatting.None), Encoding.UTF8, "application/json");
				using (var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseContentRead))
				{
					if (response.IsSuccessStatusCode)
					{
						using (var reader = new StringReader(await response.Content.ReadAsStringAsync()))
						using (var jreader = new JsonTextReader(reader))
							return new JsonSerializer().Deserialize<UserManagementResult>(jreader);
					}
					return new UserManagementResult { Error = BadRequestError, ErrorText = BadRequestErrorText };
				}
			}
		}

		/// <summary>
		/// 以异步操作获取指定用户组的信息。
		/// </summary>
		/// <param name="id">用户组的ID。</param>
		/// <returns>描述异步操作的任务，包含一个表示用户组信息的 <see cref="UserGroup"/> 对象。</returns>
		public async Task<UserManagementObject<UserGroup>> GetUserGroupAsync(int id)
		{
			HttpClient httpClient = HttpClientManager.GetHttpClientForServer(Location, false);
			// Reads a single group by id.
			using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, $"/clientApi/userGroups/{id}/get"))
			using (var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseContentRead))
			{
				if (response.IsSuccessStatusCode)
				{
					using (var reader = new StringReader(await response.Content.ReadAsStringAsync()))
					using (var jreader = new JsonTextReader(reader))
						return new JsonSerializer().Deserialize<UserManagementObject<UserGroup>>(jreader);
				}
				return new UserManagementObject<UserGroup> { Error = BadRequestError, ErrorText = BadRequestErrorText };
			}
		}

		/// <summary>
		/// 以异步操作获取监控平台中所有用户组的信息。
		/// </summary>
		/// <returns>描述异步操作的任务，包含一个 <see cref="UserManagementList{UserGroup}"/>，其中列出了监控平台中所有用户组的信息。</returns>
		public async Task<UserManagementList<UserGroup>> GetUserGroupsAsync()
		{
			HttpClient httpClient = HttpClientManager.GetHttpClientForServer(Location, false);
			// type=userGroup with mode=full; there is no short mode used for groups here.
			using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, "/clientApi/objects/list?type=userGroup&mode=full"))
			using (var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseContentRead))
			{
				if (response.IsSuccessStatusCode)
				{
					using (var reader = new StringReader(await response.Content.ReadAsStringAsync()))
					using (var jreader = new JsonTextReader(reader))
						return new JsonSerializer().Deserialize<UserManagementList<UserGroup>>(jreader);
				}
				return new UserManagementList<UserGroup> { Error = BadRequestError, ErrorText = BadRequestErrorText };
			}
		}

		/// <summary>
		/// 以异步操作获取指定用户组中所有用户的ID列表。
		/// </summary>
		/// <param name="id">用户组的ID。</param>
		/// <returns>描述异步操作的任务，包含一个 <see cref="UserManagementList{Int32}"/>，其中列出了指定用户组中所有用户的ID。</returns>
		public async Task<UserManagementList<int>> GetUserGroupMembersAsync(int id)
		{
			HttpClient httpClient = HttpClientManager.GetHttpClientForServer(Location, false);
			// Lists the ids of the users in one group, the reverse of GetUserGroupIdsOfUser.
			using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, $"/clientApi/userGroups/{id}/members/list"))
			using (var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseContentRead))
			{
				if (response.IsSuccessStatusCode)
				{
					using (var reader = new StringReader(await response.Content.ReadAsStringAsync()))
					using (var jreader = new JsonTextReader(reader))
						return new JsonSerializer().Deserialize<UserManagementList<int>>(jreader);
				}
				return new UserManagementList<int> { Error = BadRequestError, ErrorText = BadRequestErrorText };
			}
		}

		/// <summary>
		/// 以异步操作向指定的用户组中添加一个用户。
		/// </summary>
		/// <param name="userGroupId">目标用户组的ID。</param>
		/// <param name="memberId">要添加的用户的ID。</param>
		/// <returns>描述异步操作的任务。</returns>
		public async Task<UserManagementResult> AddUserGroupMemberAsync(int userGroupId, int memberId)
		{
			HttpClient httpClient = HttpClientManager.GetHttpClientForServer(Location, false);
			// Membership is changed by a GET whose query carries the user id, for example
			// /clientApi/userGroups/3/members/add?id=17.
			using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, $"/clientApi/userGroups/{userGroupId}/members/add?id={memberId}"))
			using (var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseContentRead))
			{
				if (response.IsSuccessStatusCode)
				{
					using (var reader = new StringReader(await response.Content.ReadAsStringAsync()))
					using (var jreader = new JsonTextReader(reader))
						return new JsonSerializer().Deserialize<UserManagementResult>(jreader);
				}
				// Non-success status mapped to the fixed BadRequest pair.
				return new UserManagementResult { Error = BadRequestError, ErrorText = BadRequestErrorText };
			}
		}

		/// <summary>
		/// 以异步操作从指定的用户组中移除一个用户。
		/// </summary>
		/// <param name="userGroupId">目标用户组的ID。</param>
		/// <param name="memberId">要移除的用户的ID。</param>
		/// <returns>描述异步操作的任务。</returns>
		public async Task<UserManagementResult> RemoveUserGroupMemberAsync(int userGroupId, int memberId)
		{
			HttpClient httpClient = HttpClientManager.GetHttpClientForServer(Location, false);
			// Mirror of AddUserGroupMemberAsync with the remove path; the same group and member
			// ids are passed in the same places.
			using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, $"/clientApi/userGroups/{userGroupId}/members/remove?id={memberId}"))
			using (var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseContentRead))
			{
				if (response.IsSuccessStatusCode)
				{
					using (var reader = new StringReader(await response.Content.ReadAsStringAsync()))
					using (var jreader = new JsonTextReader(reader))
						return new JsonSerializer().Deserialize<UserManagementResult>(jreader);
				}
				return new UserManagementResult { Error = BadRequestError, ErrorText = BadRequestErrorText };
			}
		}

		/// <summary>
		/// 以异步操作获取指定用户组对指定通道所拥有的全部权限。
		/// </summary>
		/// <param name="userGroupId">目标用户组的ID。</param>
		/// <param name="channelId">目标通道的ID。</param>
		/// <returns>描述异步操作的任务，包含一个 <see cref="UserManagementList{String}"/>，其中列出了用户组拥有的权限。</returns>
		public async Task<UserManagementList<string>> GetUserGroupPermissionsAsync(int userGroupId, int channelId)
		{
			HttpClient httpClient = HttpClientManager.GetHttpClientForServer(Location, false);
			// The channel id goes in the id query value, so the same group can return different
			// permission lists for different channels.
			using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, $"/clientApi/userGroups/{userGroupId}/permissions/list?id={channelId}"))
			using (var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseContentRead))
			{
				if (response.IsSuccessStatusCode)
				{
					using (var reader = new StringReader(await response.Content.ReadAsStringAsync()))
					using (var jreader = new JsonTextReader(reader))
						return new JsonSerializer().Deserialize<UserManagementList<string>>(jreader);
				}
				// On failure no permission strings are returned, only the error pair.
				return new UserManagementList<string> { Error = BadRequestError, ErrorText = BadRequestErrorText };
			}
		}

		/// <summary>
		/// 以异步操作添加或移除指定用户组对指定通道的权限。
		/// </summary>
		/// <param name="userGroupId">目标用户组的ID。</param>
		/// <param name="addPermissions">要授权的权限可迭代对象。</param>
		/// <param name="removePermissions">要拒绝的权限可迭代对象。</param>
		/// <param name="channelId">目标通道的ID。</param>
		/// <returns>描述异步操作的任务。</returns>
		public async Task<UserManagementResult> UpdateUserGroupPermissionsAsync(int userGroupId, IEnumerable<string> addPermissions, IEnumerable<string> removePermissions, int channelId)
		{
			HttpClient httpClient = HttpClientManager.GetHttpClientForServer(Location, false);
			using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, $"/clientApi/userGroups/{userGroupId}/permissions/update"))
			{
				// The channel id is sent in the body under "id", not in the path; the path carries
				// only the group id.
				var json = new JObject(new JProperty("id", channelId));
				// A null sequence leaves the key out, while an empty sequence sends an empty
				// array. For example, add ["view"] with remove null on channel 5 gives
				// {"id":5,"addPermissions":["view"]}.
				if (addPermissions != null)
					json.Add(new JProperty("addPermissions", new JArray(from permission in addPermissions select new JValue(permission))));
				// Handled like addPermissions; both keys may appear in the same request, and the
				// server applies both.
				if (removePermissions != null)
					json.Add(new JProperty("removePermissions", new JArray(from permission in removePermissions select new JValue(permission))));
				// Compact UTF-8 JSON with only the keys added above.
				message.Content = new StringContent(json.ToString(Formatting.None), Encoding.UTF8, "application/json");
				using (var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseContentRead))
				{
					if (response.IsSuccessStatusCode)
					{
						using (var reader = new StringReader(await response.Content.ReadAsStringAsync()))
						using (var jreader = new JsonTextReader(reader))
							return new JsonSerializer().Deserialize<UserManagementResult>(jreader);
					}
					return new UserManagementResult { Error = BadRequestError, ErrorText = BadRequestErrorText };
				}
			}
		}

		/// <summary>
		/// 以异步操作获取指定用户对指定通道所拥有的全部权限。
		/// </summary>
		/// <param name="userId">目标用户的ID。</param>
		/// <param name="channelId">目标通道的ID。</param>
		/// <returns>描述异步操作的任务，包含一个 <see cref="UserManagementList{String}"/>，其中列出了用户拥有的权限。</returns>
		public async Task<UserManagementList<string>> GetUserPermissionsAsync(int userId, int channelId)
		{
			HttpClient httpClient = HttpClientManager.GetHttpClientForServer(Location, false);
			// Per-user variant of GetUserGroupPermissionsAsync: user id in the path, channel id in
			// the query.
			using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, $"/clientApi/users/{userId}/permissions/list?id={channelId}"))
			using (var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseContentRead))
			{
				if (response.IsSuccessStatusCode)
				{
					using (var reader = new StringReader(await response.Content.ReadAsStringAsync()))
					using (var jreader = new JsonTextReader(reader))
						return new JsonSerializer().Deserialize<UserManagementList<string>>(jreader);
				}
				return new UserManagementList<string> { Error = BadRequestError, ErrorText = BadRequestErrorText };
			}
		}

		/// <summary>
		/// 以异步操作添加或移除指定用户对指定通道的权限。
		/// </summary>
		/// <param name="userId">目标用户的ID。</param>
		/// <param name="addPermissions">要授权的权限可迭代对象。</param>
		/// <param name="removePermissions">要拒绝的权限可迭代对象。</param>
		/// <param name="channelId">目标通道的ID。</param>
		/// <returns>描述异步操作的任务。</returns>
		public async Task<UserManagementResult> UpdateUserPermissionsAsync(int userId, IEnumerable<string> addPermissions, IEnumerable<string> removePermissions, int channelId)
		{
			HttpClient httpClient = HttpClientManager.GetHttpClientForServer(Location, false);
			using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, $"/clientApi/users/{userId}/permissions/update"))
			{
				// Same body layout as UpdateUserGroupPermissionsAsync, with the channel under
				// "id".
				var json = new JObject(new JProperty("id", channelId));
				// A null sequence omits the key; an empty one sends [].
				if (addPermissions != null)
					json.Add(new JProperty("addPermissions", new JArray(from permission in addPermissions select new JValue(permission))));
				// The removal list follows the same null and empty rules as the additions.
				if (removePermissions != null)
					json.Add(new JProperty("removePermissions", new JArray(from permission in removePermissions select new JValue(permission))));
				message.Content = new StringContent(json.ToString(Formatting.None), Encoding.UTF8, "application/json");
				using (var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseContentRead))
				{
					if (response.IsSuccessStatusCode)
					{
						using (var reader = new StringReader(await response.Content.ReadAsStringAsync()))
						using (var jreader = new JsonTextReader(reader))
							return new JsonSerializer().Deserialize<UserManagementResult>(jreader);
					}
					// Any non-2xx status yields the fixed error pair rather than an exception.
					return new UserManagementResult { Error = BadRequestError, ErrorText = BadRequestErrorText };
				}
			}
		}
		#endregion
	}
}
