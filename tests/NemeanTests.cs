namespace OlympianArsenal.Tests
{
}
