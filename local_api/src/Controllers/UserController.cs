/*
 * Exposes HTTP endpoints for managing the people known to a face-recognition terminal and to the
 * local database. They create, update, delete and register users, serve stored photos, list
 * today's anonymous detections, and trigger sync, reports and emulated tests. Write actions follow
 * one sequence: when settings enable the terminal, the terminal call runs first and its JSON reply
 * is parsed for a status, and the database change comes second. A nonzero status stops deletes,
 * updates and anonymous registration, but it does not stop plain creation. Read actions open their
 * own DI scope through ServiceActivator to get ApplicationDbContext.
 */
using local_api.Data.Database;
using local_api.Models;
using local_api.Models.Database;
using local_api.Models.Dto;
using local_api.Models.Tablet;
using local_api.Service;
using local_api.Service.Abstract;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Open.Nat;
using System.Text.Json;
using static local_api.Data.Database.TerminalDatabaseManipulation;
using static local_api.Service.EmulationService;
using static System.Net.WebRequestMethods;

namespace local_api.Controllers
{
    #region AdminAccess
    /// <summary>
    /// Each action is reached by its method name, so CreateNewUser answers at
    /// api/User/CreateNewUser. The ApiController attribute makes ASP.NET Core answer 400 on its own
    /// when model binding fails, before the action body runs.
    /// </summary>
    [ApiController]
    [Route("api/[controller]/[action]")]
    public class UserController : Controller
    {
        /// <summary>
        /// Used only by ForcedSync, which hands the actual synchronization run to this service.
        /// </summary>
        private readonly SyncServiceReborn _syncService;
        private readonly IConfiguration _config;
        /// <summary>
        /// Static, yet reassigned by every constructor call, so all instances log through the
        /// logger injected most recently.
        /// </summary>
        private static ILogger _logger;
        /// <summary>
        /// Static and loaded once when the type is first used. The constructor then reloads it, so
        /// each request sees the current EnableTerminal flag, and every instance shares that value.
        /// </summary>
        private static Settings _settings = DbWork.ReadSettings();
        private readonly IReportService _reportService;
        /// <summary>
        /// ASP.NET Core builds a new controller for each request, so the settings re-read here take
        /// effect on the next call without a restart.
        /// </summary>
        public UserController(IConfiguration config, ILogger<UserController> logger, SyncServiceReborn syncService, IReportService reportService)
        {
            _config = config;
            _logger = logger;
            _settings = DbWork.ReadSettings();
            _syncService = syncService;
            _reportService = reportService;
        }


        [HttpPost]                                                                                                                                                                                                                                        
        [Authorize(Roles = "Admin,Operator")]
        public async Task<IActionResult> CreateNewUser([FromForm] string userInfo, IFormFile? userImage)
        {
            // The user arrives as a JSON string in a form field next to the image file, because
            // multipart form data cannot carry a JSON body. Malformed JSON makes Deserialize
            // throw, and that exception is not caught here.
            var user = JsonSerializer.Deserialize<FaceModel>(userInfo);

            if (user == null)
            {
                return BadRequest();
            }
            // The id is always generated on the server and replaces any UserId the client sent,
            // before the face model is turned into a database user.
            user.UserId = await UsersDbMethods.GenerateUniqueUserIdAsync();

            // With no uploaded file the stream stays empty, so imageBase64 becomes an empty
            // string, and that empty string is still stored as image number 1.
            string imageBase64 = "";
            using (var stream = new MemoryStream())
            {
                userImage?.CopyTo(stream);
                var imageBytes = stream.ToArray();
                imageBase64 = Convert.ToBase64String(imageBytes);
            }

            UserWithImages userWithImages = new UserWithImages
            {
                User = UsersDbMethods.CreateUserFromFace(user),
                ImagesWithNumber = new List<UserImageWithNumber>
                {
                    new UserImageWithNumber()
                    {
                        Image = imageBase64,
                        Number = 1
                    }
                }
            };

            // Stays empty unless the terminal accepts the person. In that case the database record
            // is created with no terminal id, and creation is not aborted.
            string tabletId = string.Empty;

            if (_settings.EnableTerminal)
            {
                string createResult = await TerminalDatabaseManipulation.CreateUserTerminalAsync(userWithImages);
                TabletResponseModel? tabletResponse = JsonSerializer.Deserialize<TabletResponseModel>(createResult);

                if (tabletResponse != null)
                {
                    // Status 0 is the only reply treated as success. Any other status, or an
                    // unparsable null reply, leaves tabletId empty.
                    if (tabletResponse.status == 0)
                    {
                        tabletId = tabletResponse.data.PersonId;
                    }
                }
            }

            // A null result is the only failure signal from the database layer, and it maps to
            // 400.
            var dbRes = await DbWork.CreateNewUser(userWithImages, tabletId);
            if (dbRes != null)
            {
                _logger.LogInformation("UserController, CreateNewUser. Создание пользователя в БД завершено");
                return Ok();
            }

            _logger.LogError("UserController, CreateNewUser. Ошибка добавления нового пользователя");
            return BadRequest();
        }


        [HttpPost]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> DeleteUser(string userId)
        {
            // The terminal is cleared first. A rejection there returns 400 before the database is
            // touched, so the local record is kept whenever the terminal refuses the id.
            if (_settings.EnableTerminal)
            {
                string removeResult = await TerminalDatabaseManipulation.RemoveUserTerminalAsync(userId);
                TabletResponseModel? terminalResponse = JsonSerializer.Deserialize<TabletResponseModel>(removeResult);
                // A reply that deserializes to null skips the status check, and the delete then
                // carries on to the database.
                if (terminalResponse != null)
                {
                    if (terminalResponse.status != 0)
                    {
                        _logger.LogCritical("UserController, DeleteUser. Такого ID не существует на устройстве распознавания лиц");
                        return BadRequest("Такого ID не существует на устройстве распознавания лиц");
                    }
                }
                _logger.LogInformation("UserController, DeleteUser. Пользователь на терминале удален");
            }
            // Exceptions from the database removal are logged with their details and answered with
            // a bare 400, even though the terminal side may already be removed.
            try
            {
                await UsersDbMethods.RemoveUserById(userId);
                _logger.LogInformation("UserController, DeleteUser. Пользователь с id " + userId + " успешно удален");
                return Ok();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "UserController, DeleteUser. Ошибка удаления пользователя");
                return BadRequest();
            }
        }
        [HttpPost]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> DeleteUsers([FromBody] DeleteUsersRequest? request = null)
        {
            List<string> userIds;

            // A missing body, a null list or an empty list all mean "delete everyone". The ids
            // then come from every user DbWork.GetUsers returns.
            if(request == null || request.UserIds == null || !request.UserIds.Any())
            {
                var users= await DbWork.GetUsers();
                userIds = users.Select(u => u.Id).ToList();
            }
            else
            {
                userIds = request.UserIds;
            }

            // Reached with an empty list only when the database itself has no users, because a
            // non-empty request list never gets here empty.
            if (!userIds.Any())
            {
                return BadRequest("Нет пользователей для удаления.");
                    }
            if (_settings.EnableTerminal)
            {
                // All ids go to the terminal in a single batch call. One nonzero status rejects
                // the whole batch, and then no database rows are removed.
                string removeResult = await TerminalDatabaseManipulation.RemoveUsersTerminalsAsync(userIds);
                TabletResponseModel? terminalResponse = JsonSerializer.Deserialize<TabletResponseModel>(removeResult);
                if (terminalResponse != null)
                {
                    if (terminalResponse.status != 0)
                    {
                        _logger.LogCritical("UserController, DeleteUsers. Таких ID не существует на устройстве распознавания лиц");
                        return BadRequest("Таких ID не существует на устройстве распознавания лиц");
                    }
                }
                _logger.LogInformation("UserController, DeleteUsers. Пользователи на терминале удалены");
            }


            try
            {
                await UsersDbMethods.RemoveUsers(userIds);
                // The {@UserIds} placeholder passes the list as a structured value to the logging
                // provider, instead of formatting it into the message.
                _logger.LogInformation("UserController, DeleteUsers. Пользователи успешно удалены: {@UserIds}", userIds);

                return Ok();
            }
            catch
            {
                _logger.LogError("UserController, DeleteUsers. Ошибка удаления пользователей");
                return BadRequest();
            }
        }

        [HttpGet]
        [AllowAnonymous]
        public async Task<IActionResult> TriggerTest([FromQuery] double alcohol = 0, [FromQuery] bool multipleUsers = false, [FromQuery] bool differentUser = false, bool isAnonym = false, [FromQuery] bool requestToAlco = false)
        {
            try
            {
                // Only the first matching flag is used, in this order: alcohol above 0, isAnonym,
                // multipleUsers, differentUser, requestToAlco, and otherwise the default
                // single-user test. For example, alcohol=0.3 with multipleUsers=true runs only the
                // alcohol test with 0.3.
                if (alcohol > 0)
                {
                    await EmulationService.TestWrapper("AlcoholTest", alcohol);
                    return Ok($"Test with alcohol = {alcohol} executed successfully");
                }
                else if (isAnonym)
                {
                    await EmulationService.TestWrapper("AnonymTest", 0);
                    return Ok("Test for anonym executed successfully");
                }
                else if (multipleUsers)
                {
                    await EmulationService.TestWrapper("MultipleUsersTest", 0);
                    return Ok("Test for multiple faces was executed successfully");
                }
                else if (differentUser)
                {
                    await EmulationService.TestWrapper("SingleDifferentUserDefaultTest", 0);
                    return Ok("Test for different user executed successfully");
                }
                else if (requestToAlco)
                {
                    await EmulationService.TestWrapper("SameAsUserTest", 0);
                    return Ok("Test for different user executed successfully");
                }
                else
                {
                    await EmulationService.TestWrapper("SingleUserDefaultTest", 0);
                    return Ok("Test for user executed successfully");
                }
            }
            catch (Exception ex)
            {
                // Failures still return 200, with the exception message as the body, so a caller
                // must read the text to tell success from failure.
                return Ok($"Test interrupted with an exception: {ex.Message}");
            }
        }

        [HttpGet]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> TestTimeManagment([FromQuery] string? inputPeriod)
        {
            try
            {
                // Matching ignores case, so "Month" and "MONTH" pick the same range. A null or
                // unknown period falls through to the seven-day default.
                string? period = inputPeriod?.ToLower();

                // The end of every range is today's midnight in UTC, so the current partial day is
                // never part of a range.
                DateTime endDate = DateTime.SpecifyKind(DateTime.UtcNow.Date, DateTimeKind.Utc);
                DateTime startDate;

                switch (period)
                {
                    case "day":
                        // Covers exactly the previous UTC day, from yesterday's midnight to
                        // today's midnight.
                        startDate = endDate.AddDays(-1);
                        break;
                    case "month":
                        // Starts at the first of the current month. On the 1st itself the start
                        // equals the end, so the range is empty.
                        startDate = DateTime.SpecifyKind(new DateTime(endDate.Year, endDate.Month, 1), DateTimeKind.Utc);
                        break;
                    case "year":
                        startDate = DateTime.SpecifyKind(new DateTime(endDate.Year, 1, 1), DateTimeKind.Utc);
                        break;
                    default:
                        // Default: the seven whole days before today.
                        startDate = endDate.AddDays(-7);
                        break;
                }

                // The service builds the complete HTTP result, which is passed on unchanged.
                var result = await TimeManagmentService.CalculateTimeWorkedAsyncPeriod(startDate, endDate);
                return result;
                
            }
            catch (Exception ex)
            {
                // As with the other test actions, errors return 200 with the message text rather
                // than an error status.
                return Ok($"Test for TestTimeManagment executed with exception: {ex.Message}");
            }
        }
        [HttpGet]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> DownloadReport()
        {
            try
            {
                byte[] xlsxBytes = await _reportService.GenerateXlsxReport();
                // The file name uses the server's local date in day-month-year order, while other
                // actions in this controller compute dates in UTC.
                var date = DateTime.Now.Date.ToString("dd-MM-yyyy");
                string fileName = $"Отчет_{date}.xlsx";

                // A generic binary type together with the file name passed to File() makes
                // browsers save the workbook as a download rather than show it.
                string contentType = "application/octet-stream";

                // Верните файл
                return File(xlsxBytes, contentType, fileName);
                
            }
            catch (Exception ex)
            {
                return Ok($"Test for DownloadReport executed with exception: {ex.Message}");
            }
        }
        
        [HttpGet]
        [Authorize(Roles = "Admin,Operator")]
        public async Task<IActionResult> FixEmptyIdTerminalUsers() 
        {
            // The service's result is returned as the response body without any check, so the
            // action always answers 200 unless the call throws.
            var res = await UsersDbMethods.FixEmptyIdTerminalUsers();
            
            return Ok(res);
        }

        [HttpPost]
        [Authorize(Roles = "Admin,Operator")]
        public async Task<IActionResult> UpdateUser(FaceModel user)
        {
            // The photo list is taken from the request model as it is, and it is sent to both the
            // terminal and the database.
            var userWithImages = new UserWithImages
            {
                User = UsersDbMethods.CreateUserFromFace(user),
                ImagesWithNumber = user.Photos
            };

            if (_settings.EnableTerminal)
            {
                string updateResult = await TerminalDatabaseManipulation.UpdateUserTerminalAsync(userWithImages);
                TabletResponseModel? terminalResponse = JsonSerializer.Deserialize<TabletResponseModel>(updateResult);
                // A null reply counts as failure here, stricter than the delete actions. Either a
                // null reply or a nonzero status aborts the action before the database update.
                if (terminalResponse == null || terminalResponse.status != 0)
                {
                    _logger.LogCritical("UserController, UpdateUser. Ошибка при обновлении данных на устройстве распознавание лиц для запроса {user}", user);
                    return BadRequest("Ошибка при обновлении данных на устройстве распознавание лиц");
                }
            }

            // Logged even when the terminal is disabled and nothing was sent to it.
            _logger.LogInformation("UserController, UpdateUser. Модификация пользователя на терминале завершена");

            try
            {
                // A false result and an exception both produce 400. Only the exception is logged
                // with its details.
                bool isOk = await UsersDbMethods.UpdateUser(userWithImages);

                if (isOk)
                {
                    _logger.LogInformation("UpdateUser. Модификация пользователя завершена");
                    return Ok();
                }
                else
                {
                    _logger.LogError("UserController, UpdateUser. Ошибка модификации пользователя");
                    return BadRequest();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "UserController, UpdateUser. Исключение при модификации пользователя");
                return BadRequest();
            }
        }

        [HttpPost]
        [Authorize(Roles = "Admin,Operator")]
        public async Task<IActionResult> AddPhotosToUser([FromBody] AddPhotosToUserRequest request)
        {
            // An empty photo list passes this check. Only a missing list is rejected.
            if (request == null || string.IsNullOrEmpty(request.UserId) || request.Photos == null)
            {
                return BadRequest("Invalid data");
            }

            // Six or more photos are refused before any database or terminal work. Exactly five is
            // accepted.
            if(request.Photos.Count > 5)
            {
                return BadRequest("Maximum 5 photos allowed");
            }

            // The stored user record is reused, so only the photo list comes from the request.
            var user = await UsersDbMethods.GetUserById(request.UserId);
            
            if (user == null)
            {
                return BadRequest("User not found");
            }

            // The request photos become the whole image list that is sent to the terminal and then
            // to the database update.
            var userWithImages = new UserWithImages
            {
                User = user,
                ImagesWithNumber = request.Photos
            };

            if (_settings.EnableTerminal)
            {
                string updateResult = await TerminalDatabaseManipulation.UpdateUserTerminalAsync(userWithImages);
                TabletResponseModel? terminalResponse = JsonSerializer.Deserialize<TabletResponseModel>(updateResult);
                // Same rule as UpdateUser: a null reply or a nonzero status stops the action
                // before the database changes.
                if (terminalResponse == null || terminalResponse.status != 0)
                {
                    _logger.LogCritical("UserController, AddPhotosToUser. Ошибка при обновлении данных на устройстве распознавание лиц для запроса {user}", user);
                    return BadRequest("Ошибка при обновлении данных на устройстве распознавание лиц");
                }
                _logger.LogInformation("UserController, AddPhotosToUser. Модификация пользователя на терминале завершена");
            }

            try
            {
                bool isOk = await UsersDbMethods.UpdateUser(userWithImages);

                if (isOk)
                {
                    _logger.LogInformation("AddPhotosToUser. Модификация пользователя завершена");
                    return Ok();
                }
                else
                {
                    _logger.LogError("UserController, AddPhotosToUser. Ошибка модификации пользователя");
                    return BadRequest();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "UserController, AddPhotosToUser. Исключение при модификации пользователя");
                return BadRequest();
            }
        }

        #endregion

        /// <summary>
        /// Pages through users who are not marked Removed, with an optional text filter. The reply
        /// is an object holding the total count, the page settings and a UserDto array that
        /// includes each user's photos.
        /// </summary>
        [HttpGet]
        [Authorize(Roles = "Admin,Operator")]
        [ProducesResponseType(typeof(User[]), 200)] //для swagger
        public async Task<IActionResult> GetUsers([FromQuery] int pageNumber = 1, [FromQuery] int pageSize = 10, [FromQuery] string search = "")
        {
            _logger.LogInformation("UserController, GetUsers. Получение пользователей из БД");

            // Zero or negative values are rejected. Otherwise the Skip would go negative, or Take
            // would return nothing.
            if (pageNumber < 1 || pageSize < 1)
            {
                _logger.LogError($"UserController, GetUsers. Неверные параметры пагинации: pageNumber={pageNumber}, pageSize={pageSize}");
                return BadRequest("Параметры пагинации должны быть больше 0");
            }

            using (IServiceScope scope = ServiceActivator.GetScope())
            {
                var dbContext = scope.ServiceProvider.GetService<ApplicationDbContext>();
                if (dbContext != null)
                {
                    var query = dbContext.Users
                        .Include(u => u.Photos)
                        .Where(x => x.Status != UserStatus.Removed);

                    if (!string.IsNullOrWhiteSpace(search))
                    {
                        // The search text is trimmed and lowercased once, and stored names and
                        // roles are lowercased inside the query. For example, "  Admin " matches
                        // any user whose Name or Role contains "admin".
                        var lowered = search.Trim().ToLower();
                        query = query.Where(x => x.Name.ToLower().Contains(lowered) || x.Role.ToLower().Contains(lowered));
                    }

                    // A fixed order by ChangeTime keeps pages consistent with each other. Without
                    // an order, Skip/Take would not define which rows belong to which page.
                    query = query.OrderBy(x => x.ChangeTime);

                    // Counted after filtering and before paging, so TotalUsers is the number of
                    // all matching users, not the size of this page.
                    int totalUsers = await query.CountAsync();

                    // Page numbers start at 1. For example, pageNumber=3 with pageSize=10 skips 20
                    // rows and takes up to 10, which are rows 21 to 30 of the filtered order.
                    var users = await query
                        .Skip((pageNumber - 1) * pageSize)
                        .Take(pageSize)
                        .Select(x => new UserDto
                        {
                            ChangeTime = x.ChangeTime,
                            HistoryEvents = x.HistoryEvents,
                            Id = x.Id,
                            Name = x.Name,
                            IdTerminal = x.IdTerminal,
                            LastPassTime = x.LastPassTime,
                            Role = x.Role,
                            Sex = x.Sex,
                            Status = x.Status,
                            Synchronized = x.Synchronized,
                            Photos = x.Photos.Select(p => new UserImageWithNumber
                            {
                                Image = p.Image,
                                Number = p.ImageNumber
                            }).ToList()
                        })
                        .ToArrayAsync();

                    if (users != null)
                    {
                        _logger.LogInformation("UserController, GetUsers. Получение пользователей из БД завершено");

                        var result = new
                        {
                            TotalUsers = totalUsers,
                            PageNumber = pageNumber,
                            PageSize = pageSize,
                            Users = users
                        };

                        return Ok(result);
                    }
                }
            }

            _logger.LogError("UserController, GetUsers. Ошибка получения пользователей из БД");
            return BadRequest();
        }

        /// <summary>
        /// Returns one stored photo of the user as a data URI string, or an empty string when the
        /// user has no photo or no database context is available.
        /// </summary>
        [HttpGet]
        [Authorize(Roles = "Admin,Operator")]
        [ProducesResponseType(typeof(string[]), 200)] //для swagger
        public string GetImageForUser(string id)
        {
            _logger.LogInformation("GetImageForUser. Получение Image из БД");

            using (IServiceScope scope = ServiceActivator.GetScope())
            {
                var dbContext = scope.ServiceProvider.GetService<ApplicationDbContext>();
                if (dbContext != null)
                {
                    // No ordering is applied, so for a user with several photos this is whichever
                    // row the database returns first.
                    var image = dbContext.UserPhotos
                                        .Where(x => x.UserId == id)
                                         .Select(x => x.Image)
                                         .FirstOrDefault();

                    if(image != null)
                    {
                        Response.Headers.Add("Content-Type", "text/plain");
                        Response.Headers.Add("Content-Disposition", "inline");
                        // The stored value is already base64 text. Prefixing it with a JPEG
                        // data-URI header lets a browser use the string directly as an image
                        // source.
                        return "data:image/jpeg;base64," + image;
                    }
                    return "";
                }
            }
            _logger.LogError("UserController, GetImageForUser. Ошибка получения Image из БД");
            return "";
        }

        [HttpGet]
        [Authorize(Roles = "Admin,Operator")]
        [ProducesResponseType(typeof(string[]), 200)]
        public async Task<IActionResult> GetRoles()
        {
            _logger.LogInformation("UserController, GetRoles. Получение ролей из БД");

            using (IServiceScope scope = ServiceActivator.GetScope())
            {
                var dbContext = scope.ServiceProvider.GetService<ApplicationDbContext>();
                if (dbContext != null)
                {
                    // Only role names are returned, as a plain string array.
                    var roles = await dbContext.Roles
                        .Select(r => r.Name)
                        .ToArrayAsync();
                    return Ok(roles);
                }
            }

            _logger.LogError("UserController, GetRoles. Ошибка получения ролей из БД");
            return BadRequest();
        }

        [HttpGet]
        [Authorize(Roles = "Admin,Operator")]
        [ProducesResponseType(typeof(AnonymUserModel[]), 200)] //для swagger
        public async Task<IActionResult> GetAnonymUsers()
        {
            _logger.LogInformation("UserController, GetAnonymUsers. Получение списка анонимов");

            using (IServiceScope scope = ServiceActivator.GetScope())
            {
                    var dbContext = scope.ServiceProvider.GetService<ApplicationDbContext>();
                    if (dbContext != null)
                    {
                        // Only detections stamped at or after today's midnight in UTC are listed,
                        // newest id first. Each entry carries a relative link to GetImageForAnonym
                        // instead of the image, which keeps the list small.
                        var anonimuses = await dbContext.UnIdentifiedUser.Where(x => x.DateTime >= DateTime.UtcNow.Date)
                                                                          .Select(x => new
                                                                          {
                                                                              x.Id,
                                                                              UrlFoto = "User/GetImageForAnonym?id=" + x.Id,
                                                                              x.DateTime
                                                                          })
                                                                          .OrderByDescending(x => x.Id)
                                                                          .ToArrayAsync();
                        if (anonimuses != null)
                        {
                            _logger.LogInformation("UserController, GetAnonymUsers. Получение списка анонимов завершено");
                            return Ok(anonimuses);
                        }
                    }
            }
            _logger.LogError("UserController, GetAnonymUsers. Ошибка получения списка анонимов");
            return BadRequest();
        }

        [HttpGet]
        [Authorize(Roles = "Admin,Operator")]
        [ProducesResponseType(typeof(string[]), 200)] //для swagger
        public string GetImageForAnonym(int id)
        {
            _logger.LogInformation("UserController, GetImageForAnonym. Получение Image из БД");

            using (IServiceScope scope = ServiceActivator.GetScope())
            {
                var dbContext = scope.ServiceProvider.GetService<ApplicationDbContext>();
                if (dbContext != null)
                {
                    // For anonymous records the UrlFoto column holds the image content itself.
                    // Here it is turned into a data URI, in the same way as GetImageForUser.
                    var image = dbContext.UnIdentifiedUser.Where(x => x.Id == id)
                                         .Select(x => x.UrlFoto)
                                         .FirstOrDefault();
                    if (image != null)
                    {
                        Response.Headers.Add("Content-Type", "text/plain");
                        Response.Headers.Add("Content-Disposition", "inline");
                        return "data:image/jpeg;base64," + image;
                    }
                    return "";
                }
            }
            _logger.LogError("UserController, GetImageForAnonym. Ошибка получения Image из БД");
            return "";
        }

        [HttpPost]
        [Authorize(Roles = "Admin,Operator")]
        public async Task<IActionResult> RegisterAnonymUser(RegisterAnonymUserRequest request)
        {
            // The generated id is written into the request's own user object. CreateUserFromFace
            // is given that same object, so the new id reaches the database record.
            var user = request.User;
            user.UserId = await UsersDbMethods.GenerateUniqueUserIdAsync();

            var userWithImages = new UserWithImages
            {
                User = UsersDbMethods.CreateUserFromFace(request.User),
                ImagesWithNumber = request.Images.Select((image, i) => new UserImageWithNumber()
                {
                    Image = image,
                    Number = i + 1
                }).ToList()
            };


            _logger.LogInformation("UserController, RegisterAnonymUser. Добавление анонима в БД");
            string tabletId;
            if (_settings.EnableTerminal)
            {
                string createResult = await TerminalDatabaseManipulation.CreateUserTerminalAsync(userWithImages);
                TabletResponseModel? tabletResponse = JsonSerializer.Deserialize<TabletResponseModel>(createResult);

                // Unlike CreateNewUser, a rejected or unparsable terminal reply stops registration
                // with 400, so no database record is made.
                if (tabletResponse != null && tabletResponse.status == 0)
                {
                    tabletId = tabletResponse.data.PersonId;
                }
                else
                {
                    return BadRequest("Такой ID уже существует на устройстве распознавание лиц");
                }

                _logger.LogInformation("UserController, RegisterAnonymUser. Добавление анонима на терминал завершено");
            }
            else
            {
                // With the terminal disabled, the user is stored without a terminal id.
                tabletId = "";
            }

            _logger.LogInformation("UserController, RegisterAnonymUser. Добавление анонима в БД");

            var dbRes = await DbWork.CreateNewUser(userWithImages, tabletId); 
            if (dbRes != null)
            {
                _logger.LogInformation("UserController, RegisterAnonymUser. Добавление анонима в БД завершено");
                return Ok();
            }

            _logger.LogError("UserController, RegisterAnonymUser. Ошибка добавления анонима в БД");
            return BadRequest("Произошла ошибка при добавлении пользователя");
        }

        [HttpPost]
        [Authorize(Roles = "Admin,Operator")]
        public async Task<IActionResult> ForcedSync()
        {
            // Both flags come from configuration rather than the request, so callers cannot pick
            // the scope of a forced sync.
            bool syncAllUsers = _config.GetValue<bool>("AppSettings:SyncAllUsers");
            bool syncAllHistory = _config.GetValue<bool>("AppSettings:SyncAllHistory");
            _logger.LogInformation($"ForcedSync. Запуск принудительной синхронизации. Параметры: {syncAllUsers},{syncAllHistory}");

            // History is reset only when SyncAllUsers is also true, because its block is nested
            // inside the user reset.
            if (syncAllUsers)
            {
                using (IServiceScope scope = ServiceActivator.GetScope())
                {
                    var dbContext = scope.ServiceProvider.GetService<ApplicationDbContext>();
                    if (dbContext != null)
                    {
                        var users = await dbContext.Users.ToArrayAsync();
                        foreach (var user in users)
                        {
                            // Clearing the flag on every user, and then saving, marks every user
                            // as unsynchronized before the sync service runs.
                            user.Synchronized = false;
                        }
                        await dbContext.SaveChangesAsync();

                        if (syncAllHistory)
                        {
                            var historyEvents = await dbContext.HistoryEvents.ToArrayAsync();
                            foreach (var historyEvent in historyEvents)
                            {
                                historyEvent.Synchronized = false;
                            }
                            await dbContext.SaveChangesAsync();
                        }
                    }
                }
            }
            _logger.LogInformation("UserController, ForcedSync. Выполняется...");

            // The synchronous sync call runs on a thread-pool thread. The await still holds the
            // HTTP response until the sync has finished.
            await Task.Run(() =>
            {
                _syncService.ForcedSync();
            });

            _logger.LogInformation("UserController, ForcedSync. Принудительная синхронизация завершена");
            return Ok();

        }

    }
}
