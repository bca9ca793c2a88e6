/*
 * Runs an iiko call inside a try block and, if it throws, appends "call: ExceptionType: message"
 * to the caller's error list and reports false instead of letting the exception escape.
 */
using System;
using System.Collections.Generic;

namespace ZenreTec.Plugin.Services
{
    /// <summary>
    /// Помощники вызовов iiko: ошибка вызова записывается в список вместе с именем вызова и причиной.
    /// </summary>
    internal static class IikoCalls
    {
        /// <summary>«ТипИсключения: сообщение».</summary>
        public static string Describe(Exception e)
        {
            return e.GetType().Name + ": " + e.Message;
        }

        public static bool Record(ICollection<string> errors, string call, System.Action read)
        {
            try
            {
                read();
                return true;
            }
            catch (Exception e)
            {
                errors.Add(call + ": " + Describe(e));
                return false;
            }
        }

        /// <summary>
        /// The local starts as fallback, and the lambda assigns it only when read returns, so a
        /// throwing read yields fallback while the failure is still recorded in errors.
        /// </summary>
        public static T Read<T>(ICollection<string> errors, string call, Func<T> read, T fallback)
        {
            T value = fallback;
            Record(errors, call, () => value = read());
            return value;
        }
    }
}
