/*
 * A logging sink that takes a message and a section label; Host prints both kinds to the console.
 */
using System;

namespace ALNEVIO.JaldaVia.Framework.Infrastructure
{
    public interface ILog
    {
        void Information(string msg, string section);
        void UnhandledException(string msg, Exception ex, string section);
    }
}
