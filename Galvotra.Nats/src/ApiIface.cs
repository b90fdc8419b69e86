/*
 * Defines ApiIface, an enumeration with two members, Sys and Hub.
 */
namespace Galvotra.Nats {
    enum ApiIface {
        Sys, Hub
    }
}
