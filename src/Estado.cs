/*
 * Levels a check result can take, from Ok through Critico.
 */
namespace SaludPC
{
    public enum Estado { Ok, Info, NoDisponible, Aviso, Critico }
}
