// Stand-in for the game: Minecraft is a host program and is not rebuilt. This main class records
// its own name, the JVM's arguments and its program arguments in stub-game.txt in the working
// folder, then exits.
package net.minecraft.client.main;

public class Main {
    public static void main(String[] args) throws Exception {
        java.util.List<String> lines = new java.util.ArrayList<>();
        lines.add(Main.class.getName());
        lines.addAll(java.lang.management.ManagementFactory.getRuntimeMXBean().getInputArguments());
        lines.add("--");
        lines.addAll(java.util.Arrays.asList(args));
        java.nio.file.Files.write(java.nio.file.Paths.get("stub-game.txt"), lines);
    }
}
