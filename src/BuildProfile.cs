/*
 * What a build takes from this PC: Detect reads the processor count and the memory available to
 * the process, and derives the number of compile jobs that run at once, one per processor but no
 * more than one per 2 GiB of memory, and at least one.
 */
namespace BelneLor;

internal sealed record BuildProfile(int Processors, long MemoryBytes, int Jobs) {
    internal static BuildProfile Detect() {
        int processors = Environment.ProcessorCount;
        long memory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        return new(processors, memory, (int)Math.Clamp(memory / (2L << 30), 1, processors));
    }

    internal string Description => SetupLanguage.Text(
        $"{Processors} processadores · {MemoryBytes / (double)(1L << 30):0.#} GB de memória · {Jobs} tarefas de compilação",
        $"{Processors} processors · {MemoryBytes / (double)(1L << 30):0.#} GB of memory · {Jobs} build jobs");

    internal string LogLine => SetupLanguage.Text("Perfil de hardware: ", "Hardware profile: ") + Description;
}
