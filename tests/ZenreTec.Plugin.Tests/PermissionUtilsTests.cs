using System;
using Resto.Front.Api.Exceptions;
using Xunit;
using ZenreTec.Plugin.Utils;

namespace ZenreTec.Plugin.Tests
{
    public class PermissionUtilsTests
    {
        private static PermissionDeniedException Denied(string code, string name) =>
            new PermissionDeniedException("denied", new[] { code }, new[] { name });

        [Fact]
        public void TryExtract_finds_the_denial_inside_wrappers_or_answers_null()
        {
            var denied = Denied("C1", "Резервы");

            Assert.Same(denied, PermissionUtils.TryExtract(denied));
            Assert.Same(denied, PermissionUtils.TryExtract(new InvalidOperationException("x", new Exception("y", denied))));
            Assert.Same(denied, PermissionUtils.TryExtract(new AggregateException(new Exception("x"), denied)));
            Assert.Null(PermissionUtils.TryExtract(new AggregateException(new Exception("x"))));
            Assert.Null(PermissionUtils.TryExtract(null));
        }

        [Fact]
        public void Run_collects_denied_permissions_once_and_skips_other_failures()
        {
            var passed = false;
            var result = PermissionUtils.Run(new[]
            {
                new PermissionProbe("ok", () => passed = true),
                new PermissionProbe("guests", () => throw Denied("EDIT_CLIENTS", " Гости ")),
                new PermissionProbe("reserves", () => throw new AggregateException(Denied("edit_clients", "Гости"))),
                new PermissionProbe("broken", () => throw new TimeoutException())
            });

            Assert.True(passed);
            Assert.False(result.IsSatisfied);
            Assert.Equal(new[] { "Гости" }, result.LocalNames);
            Assert.Equal(new[] { "EDIT_CLIENTS" }, result.Codes);
            Assert.True(PermissionUtils.Run(new[] { new PermissionProbe("broken", () => throw new TimeoutException()) }).IsSatisfied);
        }
    }
}
