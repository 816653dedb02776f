/*
 * Runs ChequeoRed on the fake network and checks the wired link speed, router and internet ping,
 * packet loss and DNS rows.
 */
using SaludPC;
using Xunit;

public class RedTests
{
    // Corre dentro de la red sustituta de stubs/equipo.sh: un cable con su router, y umbrales.json apunta a 127.0.0.1 y localhost.
    [Fact]
    public void ChequeoDeRedEnLaRedSustituta()
    {
        using (new EquipoPrueba())
        {
            Contexto c = Comun.Contexto();
            ChequeoRed.Ejecutar(c);
            Assert.Contains("Mbps", Comun.Fila(c, "Velocidad del enlace por cable · eth0").Valor);
            Resultado router = Comun.Fila(c, "Ping al router (");
            Assert.Equal(Estado.Ok, router.Estado);
            Assert.Contains("Por cable · pérdida 0%", router.Detalle);
            Assert.Equal(Estado.Ok, Comun.Fila(c, "Ping a internet (127.0.0.1)").Estado);
            Resultado perdida = Comun.Fila(c, "Pérdida de paquetes");
            Assert.Equal("0%", perdida.Valor);
            Assert.Equal("0 de 50 paquetes hacia 127.0.0.1", perdida.Detalle);
            Resultado dns = Comun.Fila(c, "Resolución DNS");
            Assert.Equal(Estado.Ok, dns.Estado);
            Assert.Equal("localhost", dns.Detalle);
        }
    }
}
