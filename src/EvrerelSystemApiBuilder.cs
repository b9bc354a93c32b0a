namespace Evrerel.Api
{
    /// <summary>
    /// Wrapper returned by AddEvrerelSystemService so the user service extensions only apply after
    /// system services are in place.
    /// </summary>
    public class EvrerelSystemApiBuilder
    {
        public EvrerelApiServiceBuilder ServiceBuilder { get; private set; }

        public EvrerelSystemApiBuilder(EvrerelApiServiceBuilder builder)
        {
            ServiceBuilder = builder;
        }
    }
}
