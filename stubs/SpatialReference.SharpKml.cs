// Plain stand-in for the platform library Braroro.Elvovia.TC.Lib.SpatialReference.SharpKml, which can't be had:
// nothing in this service calls it.
using Braroro.Elvovia.Libs.DependencyInjection;

namespace Braroro.Elvovia.TC.Lib.SpatialReference.SharpKml
{
    public static class SharpKmlRegistration
    {
        public static DependencyFactoryBase UseSpatialReferenceSharpKml(this DependencyFactoryBase factory) => factory;
    }
}
