/*
 * Checks that GetHint picks a hint by exception type, by a signature in the message, or returns an
 * empty string.
 */
using System;
using System.IO;
using Evbelix.Kernel;
using Xunit;

namespace Evbelix.Tests
{
    public class CSolvableExceptionTests
    {
        [Fact]
        public void GetHint_ByTypeBySignatureOrNone()
        {
            // A FileLoadException gets a type-based hint that begins with fixed text and ends with
            // the exception's own message.
            var hint = CSolvableException.GetHint(new FileLoadException("сборка повреждена"));
            Assert.StartsWith("Файлы оригинальной поставки повреждены", hint);
            Assert.EndsWith("сборка повреждена", hint);

            Assert.Equal(CSolvableException.HintVCRedistMissing, CSolvableException.GetHint(new Exception("Ошибка (HRESULT: 0x800736B1)")));
            // When nothing matches, the result is an empty string, not null.
            Assert.Equal("", CSolvableException.GetHint(new Exception("что-то другое")));
        }
    }
}
