[assembly: MelonLoader.MelonInfo(typeof(WelteNia.ElectricSwatterPlusMod), WelteNia.Weapons.WeaponDefinition.Name, "1.0.0", "WelteNia")]

namespace WelteNia
{
    using MelonLoader;
    using WelteNia.Weapons;

    /// <summary>
    /// MelonLoader creates this mod and applies every Harmony patch of the assembly before OnInitializeMelon.
    /// </summary>
    public sealed class ElectricSwatterPlusMod : MelonMod
    {
        public override void OnInitializeMelon()
        {
            WeaponPreferences.Initialize();
        }

        public override void OnUpdate()
        {
            HostSettings.Update();
            WeaponDisplay.Update();
            WeaponReloadAnimation.Update();
        }
    }
}
