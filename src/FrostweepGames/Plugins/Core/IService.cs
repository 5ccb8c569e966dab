/*
 * Declares a service contract with init, update and dispose steps.
 */
namespace FrostweepGames.Plugins.Core
{
    public interface IService
    {
        void Init();
        void Update();
        void Dispose();
    }
}
