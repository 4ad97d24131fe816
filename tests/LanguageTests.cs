/*
 * Checks LocalizationService's two lookups for each language: T by key and TranslateLiteral by
 * displayed text. An unknown language code is expected to give the pt-BR words, and an unknown key
 * or literal comes back unchanged.
 */
using MeltaLin.Services;
using Xunit;

namespace MeltaLin.Tests;

public class LanguageTests
{
    [Theory]
    [InlineData("pt-BR", "Filmes", "Favoritos")]
    [InlineData("en-US", "Movies", "Favorites")]
    [InlineData("es-ES", "Películas", "Favoritos")]
    [InlineData("fr-FR", "Films", "Favoris")]
    [InlineData("xx", "Filmes", "Favoritos")]
    public void Keys_and_literals_translate_into_each_language(string language, string movies, string favorites)
    {
        Assert.Equal((movies, favorites), (LocalizationService.T(language, "Movies"), LocalizationService.T(language, "favorites")));
        // Literals written in French or in upper case still map to the requested language.
        Assert.Equal((movies, favorites), (LocalizationService.TranslateLiteral(language, "Films"), LocalizationService.TranslateLiteral(language, "FAVORITOS")));
        Assert.Equal("NoSuchKey", LocalizationService.T(language, "NoSuchKey"));
        Assert.Equal("Meu canal", LocalizationService.TranslateLiteral(language, "Meu canal"));
    }
}
