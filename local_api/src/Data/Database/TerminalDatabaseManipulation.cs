/*
 * Sends person records to a face-recognition tablet over HTTP and keeps the locally stored tablet
 * id in step. Each method gets the tablet base URL from DbWork.GetTabletUrl, builds a JSON body
 * with System.Text.Json and posts it through TabletPostRequest.SendPostRequest to a path under
 * /api/v1/face. It then returns the response text, or a message string when the user has no tablet
 * id. Updating is a delete followed by an add, after which the new tablet id from the add response
 * is written back through UsersDbMethods.UpdateTabletId.
 */
using System.Text.Json;
using local_api.Data.Request;
using local_api.Models;
using local_api.Models.Dto;
using local_api.Models.Tablet;

namespace local_api.Data.Database
{
    public class TerminalDatabaseManipulation
    {
        public static async Task<string> RemoveUserTerminalAsync(string userId)
        {
            var terminalId = await DbWork.GetTabletIdAsync(userId);
            // A null or empty tablet id stops the method before any request is made.
            if (string.IsNullOrEmpty(terminalId))
            {
                return "User cannot be deleted: IdTerminal is not valid";
            }
                
            string api = "/api/v1/face/deletePerson";
            // deleteType is sent as 1 by every delete in this class.
            var data = JsonSerializer.Serialize(new { personId = terminalId, deleteType = 1 });
            var result = await TabletPostRequest.SendPostRequest(await DbWork.GetTabletUrl(),
                data, api);
            return result;
        }

        public static async Task<string> RemoveUsersTerminalsAsync(List<string> userIds)
        {
            // Ids are looked up one at a time and in input order. A null or empty id is not
            // filtered out and goes into the batch as it is.
            var terminalIds = new List<string>();
            foreach (var userId in userIds)
            {
                terminalIds.Add(
                    await DbWork.GetTabletIdAsync(userId)
                );
            }

            string api = "/api/v1/face/deleteMultiPerson";
            string tabletUrl = await DbWork.GetTabletUrl();
            // Example: tablet ids "5" and "7" serialize as
            // {"personIds":[{"personId":"5","deleteType":1},{"personId":"7","deleteType":1}]}.
            var arrayOfIds = terminalIds.Select(id => new { personId = id, deleteType = 1 }).ToList();
            var data = JsonSerializer.Serialize(new { personIds = arrayOfIds });
            var result = await TabletPostRequest.SendPostRequest(tabletUrl, data, api);
            return result;
        }

        public static async Task<string> UpdateUserTerminalAsync(UserWithImages user)
        {
            string tabletUrl = await DbWork.GetTabletUrl();

            var tabletUserId = await DbWork.GetTabletIdAsync(user.User.Id);
            if (string.IsNullOrEmpty(tabletUserId))
            {
                return "User cannot be changed: IdTerminal is not valid";
            }
            
            //УДАЛЕНИЕ ПОЛЬЗОВАТЕЛЯ
            string api = "/api/v1/face/deletePerson";
            var data = JsonSerializer.Serialize(new { personId = tabletUserId, deleteType = 1 });
            // The delete response is not inspected, so the add below runs whatever the tablet
            // answered.
            var result = await TabletPostRequest.SendPostRequest(tabletUrl,
                data, api);
            
            //fix file image
            var imageContents = new List<ImageModel>();
            // A null image list gives an empty imageContents array, and blank entries are skipped.
            // Kept entries get a JPEG data-URI prefix, so Image must hold bare base64.
            if (user.ImagesWithNumber != null)
                foreach (var userImageWithNumber in user.ImagesWithNumber)
                {
                    var b64 = userImageWithNumber.Image;
                    if (!string.IsNullOrWhiteSpace(b64))
                    {
                        imageContents.Add(
                            new ImageModel
                            {
                                pose = "normal",
                                format = "",
                                data = "data:image/jpeg;base64," + b64
                            }
                        );
                    }
                }
            
            //ДОБАВЛЕНИЕ ПОЛЬЗОВАТЕЛЯ
            var jsonData = JsonSerializer.Serialize(new
            {
                personId = user.User.Id,
                personType = 1,
                name = user.User.Name,
                gender = user.User.Sex,
                imageContents = imageContents.ToArray()
            });

            // The add sends the local user id as personId; the tablet's own id is read back from
            // the response.
            api = "/api/v1/face/addPerson";
            var responseResult = await TabletPostRequest.SendPostRequest(tabletUrl,
                jsonData, api);

            // The response body is expected to hold status and data.PersonId; status 0 is treated
            // as success, anything else leaves id null and is handed back to the caller.
            var tabletResponse = JsonSerializer.Deserialize<TabletResponseModel>(responseResult);
            
            //get tablet id for user
            string? id = null;
            // Only status 0 with a non-null body counts as success.
            if (tabletResponse != null && tabletResponse.status == 0)
            {
                id = tabletResponse.data.PersonId;
            }

            if (id == null)
            {
                // The person was already deleted above, so the stored id no longer names it.
                await UsersDbMethods.UpdateTabletId(user.User.Id, "");
                return responseResult;
            }

            // On success the id from the tablet replaces the stored one, so later removals target
            // the re-added person.
            await UsersDbMethods.UpdateTabletId(user.User.Id, id);
            return responseResult;
        }
        
        public static async Task<string> CreateUserTerminalAsync(UserWithImages user)
        {
            List<ImageModel> imageContents = new List<ImageModel>();

            //fix file image
            foreach (var userImageWithNumber in user.ImagesWithNumber)
            {
                var b64 = userImageWithNumber.Image;
                imageContents.Add(
                    new ImageModel { 
                        pose = "normal",
                        format = "",
                        data = "data:image/jpeg;base64," + b64
                    }
                );
            }
            
            
            var jsonData = JsonSerializer.Serialize(new
            {
                personId = user.User.Id,
                personType = 1,
                name = user.User.Name,
                gender = user.User.Sex,
                imageContents = imageContents.ToArray()
            });

            string tabletUrl = await DbWork.GetTabletUrl();
            string api = "/api/v1/face/addPerson";
            // The response is returned unparsed, and no tablet id is stored for the new user by
            // this method.
            var result = await TabletPostRequest.SendPostRequest(tabletUrl,
                jsonData, api);
            return result;
        }
    }
}
