/*
 * Result envelopes for user management calls: every type carries Error and ErrorText, with
 * subclasses adding a single object, a list, or a new Id.
 */
using System.Collections.Generic;

namespace HttpApiNetWrapper.HttpApiObjects
{
    public class UserManagementResult
    {
        public string Error { get; set; }
        public string ErrorText { get; set; }
    }

    public class UserManagementObject<T> : UserManagementResult
    {
        public T Object { get; set; }
    }

    public class UserManagementList<T> : UserManagementResult
    {
        public IEnumerable<T> List { get; set; }
    }

    public class UserManagementAddResult : UserManagementResult
    {
		public int Id { get; set; }
    }
}
