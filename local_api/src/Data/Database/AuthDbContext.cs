/*
 * Provides the ASP.NET Core Identity tables for IdentityUser accounts, separate from the
 * application data context.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace local_api.Data.Database
{
    public class AuthDbContext(DbContextOptions<AuthDbContext> options) : IdentityDbContext<IdentityUser>(options)
    {
    }
}
