// Stand-in for the game, and for authlib-injector's jar as a Java agent: it prints what it was
// launched with and exits with 0.
import java.nio.file.Files;
import java.nio.file.Path;
import java.nio.file.Paths;
import java.util.HashMap;
import java.util.Map;

public final class StubGame {
    public static void premain(String agentArgs) {
        System.out.println("Agent: " + agentArgs);
    }

    public static void main(String[] args) throws Exception {
        Map<String, String> options = new HashMap<>();
        for (int i = 0; i + 1 < args.length; i += 2) {
            options.put(args[i], args[i + 1]);
        }
        System.out.println("Player: " + options.get("--username") + " " + options.get("--uuid"));
        System.out.println("Version: " + options.get("--version"));
        String gameDir = options.getOrDefault("--gameDir", ".");
        System.out.println("Game dir: " + gameDir);
        Path settings = Paths.get(gameDir, "options.txt");
        if (Files.exists(settings)) {
            for (String line : Files.readAllLines(settings)) {
                if (line.startsWith("lang:")) System.out.println("Options " + line);
            }
        }
        System.out.println("Max heap: " + Runtime.getRuntime().maxMemory() / (1024 * 1024) + " MB");
    }
}
