using System.ServiceModel;
using Xunit;

public class ServiceTests
{
    static IService Servicio()
    {
        return new ChannelFactory<IService>(new BasicHttpBinding(), "http://127.0.0.1:8080/Service.svc").CreateChannel();
    }

    [Fact]
    public void GetData()
    {
        Assert.Equal("You entered: 5", Servicio().GetData(5));
    }
}
