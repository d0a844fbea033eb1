/*
 * Carries the user name and password that a sign-in request posts.
 */
namespace local_api.Models.AuthModels;

public class LoginModel
{
    public string UserName { get; set; }
    public string Password { get; set; }
}
