// Plain stand-in for Braroro.Elvovia.TC.Lib.SpatialReference.SharpKml: nothing in this service calls it.
using Braroro.Elvovia.Libs.DependencyInjection;

namespace Braroro.Elvovia.TC.Lib.SpatialReference.SharpKml
{
    public static class SharpKmlRegistration
    {
        public static DependencyFactoryBase UseSpatialReferenceSharpKml(this DependencyFactoryBase factory) => factory;
    }
}
