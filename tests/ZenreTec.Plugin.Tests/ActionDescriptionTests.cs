using Com.Zenretec.Platform.Protobuf.Dto.Output;
using Xunit;
using ZenreTec.Plugin.Action;

namespace ZenreTec.Plugin.Tests
{
    public class ActionDescriptionTests
    {
        [Fact]
        public void Describes_each_action_kind_without_customer_data()
        {
            var create = new PlatformActionOutDtoV1
            {
                Params = new PlatformActionParamsOutDtoV1 { IsResending = true },
                CreateBooking = new BookingCreateOutDtoV1
                {
                    Id = 7, ExternalId = "ext", Persons = 4, Duration = 90, IsBanquet = true, AllowConflicts = true,
                    Phone = "+79990001122", Tables = { new TableOutDtoV1 { Number = 3 }, new TableOutDtoV1 { Number = 5 } }
                }
            };
            var cancel = new PlatformActionOutDtoV1 { CancelBooking = new BookingCancelOutDtoV1 { Id = 8, Guid = "g" } };
            var patch = new PlatformActionOutDtoV1
            {
                PatchBooking = new BookingPatchOutDtoV1 { Id = 9, Guid = "g", Persons = 2, Phone = "+79990001122", FirstName = "Анна" }
            };

            var created = ActionDescription.Of(create);
            Assert.StartsWith("CreateBooking booking=7 (resend) ext=ext, at ", created);
            Assert.EndsWith("for 90 min, persons=4, tables=[3,5], banquet, allowConflicts", created);
            Assert.Equal("CancelBooking booking=8 reserve=g", ActionDescription.Of(cancel));
            Assert.Equal("PatchBooking booking=9 reserve=g, fields=[persons,phone,name]", ActionDescription.Of(patch));
            Assert.DoesNotContain("7999", created + ActionDescription.Of(patch));
            Assert.Equal("UploadMenu", ActionDescription.Of(new PlatformActionOutDtoV1 { UploadMenu = new MenuUploadRequestOutDtoV1() }));
        }
    }
}
