/*
 * Collects the terminal's employee users with their roles and leaves out anyone whose only role is
 * the system administrator role. It packs their names, phone and roles into one sync DTO and sends
 * it to the backend in a single gRPC call. The hardware id given to the constructor goes with that
 * call as metadata.
 */
using System;
using System.Linq;
using Com.Zenretec.Platform.Protobuf.Dto.Input;
using static Com.Zenretec.Platform.Protobuf.Service.IikoEmployeeService;
using Grpc.Core;
using Resto.Front.Api;
using ZenreTec.Plugin.Utils;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Security;

namespace ZenreTec.Plugin.Services
{
    /// <summary>
    /// Синхронизация сотрудников iiko с бэкендом.
    /// </summary>
    public class IikoEmployeeSyncService
    {
        /// <summary>
        /// Static, so every instance shares one logger and replacing it affects them all.
        /// </summary>
        public static IPluginLogger Logger { get; set; } = new PluginLogger();
        private const string SystemAdminRole = "Системный администратор";
        private readonly string _hwId;

        public IikoEmployeeSyncService(string hwId)
        {
            _hwId = hwId;
        }

        public void SyncEmployees()
        {
            // Roles are materialized to a list so Count and the indexer work and the list can be
            // reused when building the DTO. The filter keeps a user with no roles, or with the
            // admin role plus another role, and drops only a single admin role.
            var employeesWithRoles = PluginContext.Operations.GetUsers(false)
                .Where(u => u.Type == UserType.Employee)
                .Select(u => new {User = u, Roles = u.GetUserRoles().ToList()})
                .Where(u => u.Roles.Count != 1 || u.Roles[0].Name != SystemAdminRole)
                .ToList();

            Logger.LogInfo($"Synchronizing {employeesWithRoles.Count} iiko employees");

            var syncDto = new IikoEmployeeSyncInDtoV1();

            foreach (var item in employeesWithRoles)
            {
                var fullName = PluginContext.Operations.GetUserFullName(item.User);

                // Null names and phone become empty strings because generated protobuf string
                // properties do not accept null.
                var employeeDto = new IikoEmployeeInDtoV1
                {
                    Id = item.User.Id.ToString(),
                    FirstName = fullName.FirstName ?? "",
                    LastName = fullName.LastName ?? "",
                    MiddleName = fullName.MiddleName ?? "",
                    CellPhone = item.User.CellPhone ?? ""
                };

                foreach (var role in item.Roles)
                {
                    employeeDto.Roles.Add(new IikoEmployeeRoleInDtoV1
                    {
                        Id = role.Id.ToString(),
                        Name = role.Name ?? ""
                    });
                }

                syncDto.Employees.Add(employeeDto);
            }

            var client = GrpcUtil.GetGrpcClient(channel => new IikoEmployeeServiceClient(channel));
            // Blocking call with a 30-second deadline; a timeout or server error throws, so the
            // success log below is skipped and the exception reaches the caller.
            client.SynchronizeEmployeesV1(syncDto, headers: MetaDataUtil.GetHwIdMetadata(_hwId),
                deadline: DateTime.UtcNow.AddSeconds(30));

            Logger.LogInfo($"Iiko employees synchronized successfully: {employeesWithRoles.Count}");
        }

    }
}
