/*
 * Holds compile-time string constants: two login provider names and a fixed user id string.
 */
namespace Evvevo.AspNetCore.Data.Identity.EntityFrameworkCore
{
    public class Defaults
    {
        public const string PhoneLoginProvider = "phone";
        public const string EmailLoginProvider = "email";
        public const string SystemUserId = "11111111-1111-1111-1111-111111111111";
    }
}
