/*
 * Pairs a boolean status with a role string, and the constructor sets both in one tuple
 * assignment.
 */
namespace local_api.Models.AuthModels;

public class LoginStatusModel
{
    public LoginStatusModel(bool status, string role) => (Status, Role) = (status, role);

    public bool Status { get; set; }
    public string Role { get; set; }
}
