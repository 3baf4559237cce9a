extern alias agent;

using System.Reflection;
using Phone;

/// <summary>A fresh phone for each test: what the phone keeps (PhoneDevice.Reset) and the app's and agent's singletons.</summary>
public static class Fresh
{
    public static void Reset()
    {
        PhoneDevice.Reset();
        foreach (var app in new[] { typeof(braravex.w7p.mtsbalance.App), typeof(agent::braravex.w7p.mtsbalance.App) })
            foreach (var field in new[] { "viewModel", "appSettings" })
                app.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }
}
