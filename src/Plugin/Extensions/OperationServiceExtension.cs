/*
 * Extension methods on IOperationService read the host restaurant's department data and find a
 * courier user and a delivery cancel cause. All but GetDepartmentId are cached in IAppCache under
 * fixed keys. GetCourier uses GetDepartmentCode to prefer a courier whose name contains the
 * department code.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using LazyCache;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Plugin.App.Extensions
{
    public static class OperationServiceExtension
    {
        public static string GetDepartmentId(this IOperationService operationService)
        {
            // Not cached, so the host restaurant is queried on every call.
            return operationService.GetHostRestaurant().DepartmentId.ToString();
        }

        public static string GetDepartmentCode(this IOperationService operationService, IAppCache appCache)
        {
            // Cached for one day under the key "DepartmentCode".
            return appCache.GetOrAdd("DepartmentCode", () => operationService.GetHostRestaurant().DepartmentCode, TimeSpan.FromDays(1));
        }

        /// <summary>
        /// Этот метод возвращает первого попавшегося курьера.
        /// В РК обязательно должен быть сотрудник с названием "Курьер"
        /// </summary>
        public static IUser GetCourier(this IOperationService operationService, IAppCache cache, ILogger logger)
        {
            string roleName = "Курьер";
            // Read outside the courier factory, so it runs on every call even when the courier is
            // already cached.
            string departmentCode = GetDepartmentCode(operationService, cache);
            return cache.GetOrAdd("Courier", () =>
            {
                // Keeps only employees that hold a role whose name contains the role name as a
                // literal, case-insensitive substring, because Regex.Escape removes any pattern
                // meaning.
                var users = operationService.GetUsers()
                    .Where(q => q.Type.Equals(UserType.Employee))
                    .Where(user => operationService.GetUserRoles(user).Any(role => Regex.IsMatch(role.Name, Regex.Escape(roleName), RegexOptions.IgnoreCase)))
                    .ToList();
                logger?.Information("DepartmentCode: {departmentCode}", departmentCode);
                logger?.Information("Список всех курьеров: {users}", users.Select(x => x.Name).ToList());
                // Example: with department code "12" and couriers "Курьер 7" and "Курьер 12",
                // "Курьер 12" is chosen. If no name contains the code, the first courier found is
                // used.
                var foundCourier = users.FirstOrDefault(courier => courier.Name.Contains(departmentCode)) ?? users.FirstOrDefault();
                return foundCourier ?? throw new ArgumentException("Не удалось найти пользователя с ролью [Курьер]");
            }, TimeSpan.FromHours(2));
        }

        /// <summary>
        /// Этот метод возвращает первую попавшуюся причину отмены, в которой встречается слово "Другое"
        /// В РК обязательно должен быть пункт "Удаление данных в ресторане" - для Карусели
        /// В РК обязательно должен быть пункт "Другое" - ДЛЯ ЯНДЕКСА
        /// </summary>
        public static IDeliveryCancelCause GetCancelCause(this IOperationService operationService, IAppCache cache)
        {
            return cache.GetOrAdd("CancelCause", () =>
            {
                var deliveryCancelCauses = operationService.GetDeliveryCancelCauses().ToList();

                // A lone cause is returned whatever its name.
                if (deliveryCancelCauses.Count == 1)
                {
                    return deliveryCancelCauses.FirstOrDefault();
                }

                var cancelCause = deliveryCancelCauses.FirstOrDefault(q => q.Name.ToLower().Contains("Другое".ToLower()));
                // A cause containing "Другое" wins over "Удаление данных в ресторане". If neither
                // matches, the result is null.
                return cancelCause ?? deliveryCancelCauses.FirstOrDefault(q => q.Name.ToLower().Contains("Удаление данных в ресторане".ToLower()));
            }, TimeSpan.FromHours(2));
        }
    }
}
