using System;
using System.Collections.Generic;
using System.Linq;
using ZenreTec.Plugin.Action.Handlers.Interfaces;
using ZenreTec.Plugin.Api.Http.Reserve;
using ZenreTec.Plugin.Api.Window;
using ZenreTec.Plugin.Http;
using ZenreTec.Plugin.MessageBox;
using ZenreTec.Plugin.Services;
using ZenreTec.Plugin.Statuses;
using ZenreTec.Plugin.Utils;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Organization.Sections;
using Com.Zenretec.Platform.Protobuf.Dto.Output;

namespace ZenreTec.Plugin.Action.Handlers
{
    public class CreateReserveHandler : IActionHandler
    {
        private readonly GrpcUtils _grpcUtils;
        private readonly Func<WindowData, List<WindowTableDto>> _confirm;

        public CreateReserveHandler(GrpcUtils grpcUtils)
            : this(grpcUtils, WindowReserveConfirmationManager.ShowDialog)
        {
        }

        /// <param name="confirm">Спрашивает кассира о брони; null — бронь отклонена, иначе выбранные столы</param>
        public CreateReserveHandler(GrpcUtils grpcUtils, Func<WindowData, List<WindowTableDto>> confirm)
        {
            _grpcUtils = grpcUtils;
            _confirm = confirm;
        }

        public void Handle(PlatformActionOutDtoV1 action)
        {
            LogUtils.LogTrace("Start CreateReserve");
            var body = action.CreateBooking;
            Guid.TryParse(body.ExternalId, out var externalId);

            if (action.Params?.IsResending == true && externalId != Guid.Empty)
            {
                var existing = PluginContext.Operations.GetReserves()
                    .FirstOrDefault(r => r.ExternalId == externalId && IsActive(r));
                if (existing != null)
                {
                    LogUtils.LogInfo($"Booking {body.Id} is resent, reserve {existing.Id} already exists");
                    _grpcUtils.SendAccepted(body.Id, existing.Id, existing.Tables);
                    return;
                }
            }

            var tables = TableService.GetTables(body.Tables);
            if (!tables.Count.Equals(body.Tables.Count))
            {
                LogUtils.LogError($"{nameof(CreateReserveHandler)} Cant find tables for booking ID: {body.Id}");
                SendError(body.Id, ErrorCode.TableNotFound);
                return;
            }

            if (body.IsRequiredManualProcessing)
            {
                var picked = _confirm(ToWindowData(action));
                if (picked == null)
                {
                    LogUtils.LogInfo($"Booking {body.Id} declined by cashier");
                    _grpcUtils.SendWindowDeclined(body.Id);
                    return;
                }

                tables = TableService.GetTables(picked);
            }

            var date = DateTimeUtil.GetDateTimeFromTimestampUniversalUtc(body.Date);
            if (!body.AllowConflicts && IsBusy(tables, date, body.Duration))
            {
                SendError(body.Id, ErrorCode.TableBusy);
                return;
            }

            try
            {
                var editSession = PluginContext.Operations.CreateEditSession();
                var reserve = editSession.CreateReserve(date, GetClient(editSession, body), tables, externalId);
                editSession.ChangeReserveDuration(TimeSpan.FromMinutes(body.Duration), reserve);
                editSession.ChangeReserveGuestsCount(body.Persons, reserve);
                if (!string.IsNullOrWhiteSpace(body.Comment))
                {
                    editSession.ChangeReserveComment(body.Comment, reserve);
                }

                if (body.IsBanquet)
                {
                    var order = editSession.CreateOrder(tables, createClient: false);
                    editSession.ChangeEstimatedOrderGuestsCount(body.Persons, order);
                    for (var i = 1; i <= body.Persons; i++)
                    {
                        editSession.AddOrderGuest($@"Гость {i}", order);
                    }

                    editSession.BindReserveToOrder(reserve, order);
                }

                ZenreTecPlugin.SubmitChanges(editSession);
                _grpcUtils.SendAccepted(body.Id, reserve.Id, tables);
            }
            catch (Exception)
            {
                SendError(body.Id, ErrorCode.Internal);
                throw;
            }
        }

        private static IClientStub GetClient(IEditSession editSession, BookingCreateOutDtoV1 body)
        {
            if (!string.IsNullOrWhiteSpace(body.Phone))
            {
                var client = PluginContext.Operations.TryGetClientByPhone(body.Phone, PluginContext.Operations.GetCredentials());
                if (client != null)
                {
                    return client;
                }
            }

            var phones = string.IsNullOrWhiteSpace(body.Phone)
                ? new List<PhoneDto>()
                : new List<PhoneDto> { new PhoneDto { PhoneValue = body.Phone, IsMain = true } };
            var name = (body.FirstName + " " + body.LastName).Trim();
            return editSession.CreateClient(Guid.NewGuid(), name.Length > 0 ? name : body.Phone, phones, DateTime.Now);
        }

        private static bool IsBusy(IEnumerable<ITable> tables, DateTime date, int duration)
        {
            var tableIds = new HashSet<Guid>(tables.Select(t => t.Id));
            var end = date.AddMinutes(duration);
            var intersectReserve = PluginContext.Operations.GetReserves()
                .Where(IsActive)
                .Where(res => res.Tables.Any(t => tableIds.Contains(t.Id)))
                .Where(res => res.EstimatedStartTime < end && res.EstimatedStartTime + res.Duration > date)
                .ToList();
            if (!intersectReserve.Any()) return false;
            LogUtils.LogTrace("Intersect reserves: " + JsonUtils.SerializeObject(intersectReserve));
            return true;
        }

        private static bool IsActive(IReserve reserve)
        {
            return reserve.Status != ReserveStatus.Canceled && reserve.Status != ReserveStatus.Deleted;
        }

        private static WindowData ToWindowData(PlatformActionOutDtoV1 action)
        {
            var body = action.CreateBooking;
            return new WindowData
            {
                RequestDto = action,
                ReserveInfoDto = new WindowReserveInfoDto
                {
                    Id = body.Id,
                    FirstName = body.FirstName,
                    LastName = body.LastName,
                    Phone = body.Phone,
                    Persons = body.Persons,
                    Date = DateTimeUtil.GetDateTimeFromTimestampUniversalUtc(body.Date),
                    Duration = body.Duration,
                    Comment = body.Comment
                },
                SelectedTables = TableService.ToWindowDto(body.Tables),
                Tables = PluginContext.Operations.GetRestaurantSections()
                    .SelectMany(s => s.Tables.Select(t => new WindowTableDto { Id = t.Id, Hall = s.Name, Number = t.Number }))
                    .ToList()
            };
        }

        private void SendError(long id, ErrorCode code)
        {
            _grpcUtils.ChangeReserveStatus(new CoreReserveChangeStatusRequestDto
            {
                Id = id,
                State = BookingState.Error,
                ErrorCode = code
            });
        }
    }
}
