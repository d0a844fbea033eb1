/*
 * Pairs a tablet FaceModel with a list of image strings in one request.
 */
using local_api.Models.Tablet;

namespace local_api.Models.Dto;

public class RegisterAnonymUserRequest 
{
    public FaceModel User { get; set; }
    public List<string> Images { get; set; }
} 
