/*
 * Signs users in and out with ASP.NET Core Identity and reports whether the current request is
 * authenticated. Login looks up the user, checks the password with lockout counting, and returns a
 * serialized LoginStatusModel. IsLogin builds the same model from the current identity's claims.
 */
using local_api.Data.Database;
using local_api.Models.AuthModels;
using local_api.Service;

using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

using System.Security.Claims;
using System.Text.Json;

namespace local_api.Controllers;

[ApiController]
[Route("api/[controller]/[action]")]
public class AuthController : Controller
{
    private readonly UserManager<IdentityUser> _userManager;
    private readonly SignInManager<IdentityUser> _signInManager;
    /// <summary>
    /// Static, so every new controller instance overwrites it with its own logger.
    /// </summary>
    private static ILogger _logger;

    public AuthController(SignInManager<IdentityUser> signInManager,
        UserManager<IdentityUser> userManager, ILogger<AuthController> logger)
    {
        _userManager = userManager;
        _signInManager = signInManager;
        _logger = logger;

    }

    [HttpPost]
    [ProducesResponseType(typeof(LoginStatusModel), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(string), StatusCodes.Status401Unauthorized)]
    public async Task<IActionResult> Login(LoginModel loginData)
    {
        if (ModelState.IsValid)
        {
            // The database context resolved here must be non-null for login to go on, and the
            // scope disposes it when the block ends.
            using (var serviceScope = ServiceActivator.GetScope())
            {
                var context = serviceScope.ServiceProvider.GetService<ApplicationDbContext>();
                IdentityUser user = _userManager.FindByNameAsync(loginData.UserName).Result;

                if (user is not null && context is not null)
                {
                    // Persistent means the auth cookie outlives the browser session; with lockout
                    // on, each failure counts toward the IsLockedOut branch.
                    var result = await _signInManager.PasswordSignInAsync(loginData.UserName,
                        loginData.Password, isPersistent: true, lockoutOnFailure: true);

                    if (result.Succeeded)
                    {
                        IList<string> role = await _userManager.GetRolesAsync(user);
                        // Only the first role is reported; a user with no roles gets none.
                        var dataLogin = JsonSerializer.Serialize(new LoginStatusModel(true, role.FirstOrDefault()));

                        return Ok(dataLogin);
                    }
                    else if (result.IsLockedOut)
                    {
                        return Unauthorized("Вы превысили максимальное количество попыток входа. Попробуйте позже");
                    }
                    else
                    {
                        return Unauthorized("Неверное имя пользователя или пароль");
                    }
                }
                else
                {
                    ModelState.AddModelError("Input.Error", "Нет учетной записи пользователя с таким логином");
                    // An unknown login gets the same reply as a wrong password, so the response
                    // does not show which of the two failed.
                    return Unauthorized("Неверное имя пользователя или пароль");
                }
            }
        }

        // Reached only when model validation fails, giving a 400 with no body.
        return BadRequest();
    }

    [HttpPost]
    public async Task<IActionResult> Logout()
    {
        await _signInManager.SignOutAsync();

        return Ok();
    }

    [HttpGet]
    [ProducesResponseType(typeof(LoginStatusModel), StatusCodes.Status200OK)]
    public async Task<IActionResult> IsLogin()
    {
        bool isAuthenticated = HttpContext.User.Identity.IsAuthenticated;
        // Reads the role claim, not a name, so the second field matches what Login reports.
        string? userName = User.FindFirstValue(ClaimTypes.Role);
        var dataLogin = JsonSerializer.Serialize(new LoginStatusModel(isAuthenticated, userName));

        return Ok(dataLogin);
    }
}
