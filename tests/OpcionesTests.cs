/*
 * Checks how Opciones.Leer turns command-line flags into its fields and fills the ones left unset
 * when running unattended.
 */
using SaludPC;
using Xunit;

public class OpcionesTests
{
    [Fact]
    public void CadaBanderaYLosValoresDeAuto()
    {
        Opciones o = Opciones.Leer(new string[0]);
        Assert.Null(o.Carga); Assert.Null(o.InstalarDriver); Assert.True(o.Abrir); Assert.False(o.SinPausa); Assert.Equal(-1, o.Segundos);

        // Flags match whatever their prefix or case: --Carga, /driver and sin-abrir are all
        // recognized.
        o = Opciones.Leer(new[] { "--Carga", "/driver", "sin-abrir", "--segundos", "90" });
        Assert.True(o.Carga); Assert.True(o.InstalarDriver); Assert.False(o.Abrir); Assert.Equal(90, o.Segundos);

        o = Opciones.Leer(new[] { "--sincarga", "--sin-driver" });
        Assert.False(o.Carga); Assert.False(o.InstalarDriver);

        // auto (o sin-pausa) no pregunta: hace la carga y no instala el driver, salvo que otra bandera ya lo dijera.
        o = Opciones.Leer(new[] { "--auto" });
        Assert.True(o.SinPausa); Assert.True(o.Carga); Assert.False(o.InstalarDriver);
        o = Opciones.Leer(new[] { "--sin-carga", "--driver", "--sin-pausa" });
        Assert.True(o.SinPausa); Assert.False(o.Carga); Assert.True(o.InstalarDriver);
    }

    [Theory]
    [InlineData("3", 10)]
    [InlineData("5000", 600)]
    [InlineData("abc", -1)]
    public void SegundosSeLimitanA10_600(string valor, int esperado)
    {
        // Seconds are clamped: 3 rises to 10, 5000 falls to 600, and a non-number leaves the
        // default -1.
        Assert.Equal(esperado, Opciones.Leer(new[] { "--segundos", valor }).Segundos);
    }
}
