using Supabase;

namespace BRIVENO.SimAtlas.Infrastructure.supabase;

/// <summary>
/// Where the account service is reached. The address and key are placeholders for the real
/// project's values, which this repository does not hold.
/// </summary>
public static class SupabaseSetup
{
    public static string SupabaseUrl => "<SUPABASE_URL>";

    public static string SupabaseAnon => "<SUPABASE_ANON_KEY>";

    public static SupabaseOptions supabaseOptions { get; } = new SupabaseOptions();
}
