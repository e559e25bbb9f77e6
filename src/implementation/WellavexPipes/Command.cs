/*
 * Adds no members to PipeMessage; every command class here derives from it.
 */
using com.sap.nw.nwbc.wellavex_com.implementation.NamedPipes;

namespace com.sap.nw.nwbc.wellavex_com.implementation.WellavexPipes
{
    class Command : PipeMessage
    {
    }
}
