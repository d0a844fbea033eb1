using client_api.Hubs;
using local_api.loopCycle;
using local_api.Models.Alcotester;
using local_api.Models.Tablet;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using System.Text.Json;
namespace local_api.Controllers
{
    [ApiController]
    [Route("api/[controller]/[action]")]
    public class LoopController : Controller
    {
        private readonly IHubContext<SignalRHub, ILoopCycle> _signal;
        private static ILogger<LoopController>? _logger;


        public LoopController(IHubContext<SignalRHub, ILoopCycle> signal, ILogger<LoopController> logger)
        {
            _signal = signal;
            _logger = logger;
        }

        // Канал взаимодействия SignalR для отправки сообщений в веб-аппликацию
        // _signal это экземпляр контекста Hub контекста, при использовании открывается доступ
        // К методам Hub контекста, таким как: Groups - взаимодействие с группами клиентов
        //                                      Clients - взаимодействие с клиентами в целом
        // В нашем случае всем клиентам вызываем метод StartLoop, метод который описывает какую функцию
        // мы будем вызывать на стороне Клиента(браузера)
        // На клиенте вызывается функция такая же функция, как называется метод StartLoop в данном случае.


        /// <summary>
        /// Вызывает эндпоинты для отображения стартового окна, а также сообщения для оператора
        /// </summary>
        /// <remarks>
        /// Тестовый запрос: 
        /// POST /api/Loop/StartLoop
        /// {
        ///    "Recognized": true,
        ///    "Name": "Фамилия Имя Отчество",
        ///    "Image": "/9j/4/...(полное фото пользователя в формате base64)...",
        ///    "Temperature": 36.6
        ///}
        /// </remarks>
        /// <param name="data"> Модель tablet.FaceModel (содержит поля bool Recognized, string Name, string Image(base64), double Temperature)</param>
        [HttpPost]
        public async Task<IActionResult> StartLoop(object data)
        {
            var face = JsonSerializer.Deserialize<FaceModel>(data.ToString(), JsonSerializerOptions.Web);
            await _signal.Clients
               .All
               .StartLoop(new FaceModel()
               {
                   Recognized = face.Recognized,
                   Name = face.Name,
                    Image = face.Image,
                    Temperature = face.Temperature
                });
            return Ok();
        }

        /// <summary>
        /// Вызывает эндпоинт для отображения конечного окна, а также сообщения для оператора
        /// </summary>
        /// <remarks>
        /// Тестовый запрос: 
        /// POST /api/Loop/EndLoop
        /// {
        ///    "success": true,
        ///    "accessAllow": true,
        ///    "value": 0.00,
        ///}
        /// </remarks>
        /// <param name="data"> Тело: Модель Alcotester.AnalyzeResultModel (содержит поля bool Success, bool AccessAllow, double Value)</param>
        [HttpPost]
        public async Task<IActionResult> EndLoop(object data)
        {
            var result = JsonSerializer.Deserialize<AnalyzeResultModel>(data.ToString(), JsonSerializerOptions.Web);
            await _signal.Clients
               .All
               .EndLoop(new AnalyzeResultModel()
               {
                   Success = result.Success,
                   AccessAllow = result.AccessAllow,
                   Value = result.Value,
               });
            return Ok();
        }
    }
}
