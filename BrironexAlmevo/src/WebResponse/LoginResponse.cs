/*
 * Carries the login reply: an auth key, user profile fields, account state and plan name, each
 * read from the JSON key in its attribute.
 */
using RestSharp.Deserializers;

namespace Brironex.Almevo.WebResponse
{
    class LoginResponse : BaseResponse
    {
        [DeserializeAs(Name = "message")]
        public string Message { get; set; }

        [DeserializeAs(Name = "auth_key")]
        public string AuthKey { get; set; }

        [DeserializeAs(Name = "user_id")]
        public long UserId { get; set; }

        [DeserializeAs(Name = "name")]
        public string Name { get; set; }

        [DeserializeAs(Name = "email")]
        public string Email { get; set; }

        [DeserializeAs(Name = "image")]
        public string ImagePath { get; set; }

        [DeserializeAs(Name = "is_active")]
        public bool IsActive { get; set; }

        /// <summary>
        /// Verified arrives as an integer, whereas IsActive is a bool.
        /// </summary>
        [DeserializeAs(Name = "verified")]
        public int Verified { get; set; }

        /// <summary>
        /// Typed int here, whereas Org.OrgId is long.
        /// </summary>
        [DeserializeAs(Name = "org_id")]
        public int OrgId { get; set; }

        [DeserializeAs(Name = "plan_name")]
        public string PlanName { get; set; }
    }
}
